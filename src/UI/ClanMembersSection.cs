/*
 * The clan tab of the Frithstone panel lists who belongs to the clan, who is invited and who has
 * applied, and sends every membership change as a request through the open Frithstone. Build
 * creates all widgets once, and every button handler then changes a few view flags and funnels
 * into Refresh. Refresh reads the clan ZDO through ClanRoster, decides which controls appear for
 * the local player, and then either renders the filtered event history or lets Gather build the
 * sorted roster that pooled Row widgets display. Requests come back only after a network round
 * trip, so later refreshes compare the ZDO against pending flags to tell the player that a
 * founding or rename took effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    // The clan's roster, and the only way to enrol anyone: you cannot invite a
    // player you cannot see, so membership is managed here, from the Frithstone
    // door, where both the founder and every member already stand.
    internal sealed class ClanMembersSection : IPanelTab
    {
        /// <summary>
        /// The data for one roster line, rebuilt by Gather on every refresh. The flags are
        /// independent, so an online peer may carry a rank, an invitation and an application at
        /// once; Row.Show checks Application before Invitation before Rank.
        /// </summary>
        private sealed class Entry
        {
            internal long Id;
            internal ClanRoster.Rank Rank;
            internal bool Founder;
            internal bool Invitation;
            internal bool Successor;
            internal bool WarParticipant;
            internal bool Application;
            /// <summary>
            /// Left empty when no name is known; Row.Show then prints the numeric Id instead.
            /// </summary>
            internal string Name = string.Empty;
        }

        /// <summary>
        /// NameWidth sets the width of each row's rank text, and ButtonWidth sets the width of the
        /// change button only; the other row buttons have fixed widths.
        /// </summary>
        private const float NameWidth = 210f;
        private const float ButtonWidth = 140f;

        /// <summary>
        /// Rebuilt by Gather, or cleared before founding; entry i is drawn by pooled row i.
        /// </summary>
        private readonly List<Entry> _shown = new List<Entry>();

        private InputField _clanName;
        private GameObject _form;
        private Text _heading;
        private Text _note;
        private Text _empty;
        private Button _create;
        private Button _apply;
        private RowPool<Row> _rows;

        // Editing the clan's name is quiet rather than a form besides the
        // roster: the button brings the field to the centre and says what
        // changing it may cost, instead of standing open for anyone to poke at.
        private bool _editingName;

        // Events share the panel with the roster instead of standing at the Jarl:
        // every member may read them, each behind a button of its own, and the
        // button says how much of the history the reader's rank may see.
        private bool _showingEvents;
        /// <summary>
        /// Index into EventKinds and KindColours, with 0 meaning all kinds. Opened does not reset
        /// it, so the last chosen kind survives reopening unless ShowEvents finds the reader's rank
        /// may not see it.
        /// </summary>
        private int _eventKind;
        private GameObject _tools;
        private Button _renameOpen;
        private Button _eventsButton;
        private Button _cancelRename;
        private RectTransform _memberArea;
        private RectTransform _eventsArea;
        private Text _eventsLimited;
        private Text _eventsText;
        private PageStrip _kindStrip;

        /// <summary>
        /// The order is load-bearing: each index equals the kind number KindOf returns (1 general,
        /// 2 members, 3 villages, 4 diplomacy), so strip position, line tag and colour all line up.
        /// </summary>
        private static readonly string[] EventKinds =
        {
            "$inn_clan_events_all", "$inn_clan_events_general", "$inn_clan_group_members", "$inn_clan_group_villages",
            "$inn_clan_group_diplomacy"
        };

        /// <summary>
        /// Slot 0 is empty because KindOf only returns 1 to 4, so every event line gets one of the
        /// four colours.
        /// </summary>
        private static readonly string[] KindColours = { "", "#e8d9b5", "#9fd3ff", "#b6e39a", "#ffb07a" };

        // Renaming is committed from the form that Found opens, and the rename
        // arrives a round trip later, so the changed name is what shows it
        // happened.
        private bool _awaitingFound;
        /// <summary>
        /// The cleaned name a rename should produce, or null when no rename is pending.
        /// </summary>
        private string _awaitingName;

        // A changed name takes a fresh form; an opening one is the clan's own.
        private bool _renaming;
        /// <summary>
        /// Makes Refresh copy the stored clan name into the field only once per rename session, so
        /// later refreshes do not overwrite what the player is typing.
        /// </summary>
        private bool _renameFilled;

        public string LabelKey => "$inn_clan_group_members";

        public bool Available => true;

        /// <summary>
        /// Creates every widget in layout order and registers the handlers. Visibility is left to
        /// Refresh, and only the events area starts hidden.
        /// </summary>
        public void Build(RectTransform body)
        {
            RectTransform panel = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);
            _heading = InnangardGui.Title(panel, string.Empty);
            _note = InnangardGui.Note(panel, string.Empty);

            // The way in to the clan: one press asking to join, withdrawn by the
            // same press once sent. It stands above the roster because a landless
            // player has no roster to stand in.
            _apply = InnangardGui.Press(panel, string.Empty, 190f, 30f, ApplyForMembership);

            RowWidget tools = InnangardGui.Row(panel, string.Empty, 34f);
            _tools = tools.Root.gameObject;
            _renameOpen = tools.Button("$inn_clan_rename", 170f, OpenRename);
            _eventsButton = tools.Button("$inn_clan_events_button", 170f, ToggleEvents);

            RowWidget naming = InnangardGui.Row(panel, "$inn_clan_name_label", 36f);
            _form = naming.Root.gameObject;
            // The row's label is hidden and the field's placeholder carries the same text instead.
            naming.Label.gameObject.SetActive(false);

            GameObject nameField = GUIManager.Instance.CreateInputField(
                naming.Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero,
                InputField.ContentType.Standard, string.Empty, 16, 280f, 28f);
            // A LayoutElement is added if the created field lacks one, so the field can stretch
            // from 320 up to 400 pixels and fill spare width.
            LayoutElement nameWidth = nameField.GetComponent<LayoutElement>();
            if (nameWidth == null)
            {
                nameWidth = nameField.AddComponent<LayoutElement>();
            }
            nameWidth.minWidth = 320f;
            nameWidth.preferredWidth = 400f;
            nameWidth.flexibleWidth = 1f;
            nameWidth.preferredHeight = 28f;
            InnangardGui.Placeholder(nameField, Localization.instance.Localize("$inn_clan_name_label"));
            _clanName = nameField.GetComponent<InputField>();
            // Matches the 24 passed to ClanRoster.CleanName in Found, so the expected rename
            // result is cleaned to the same length the field allows.
            _clanName.characterLimit = 24;

            _create = naming.Button("$inn_clan_found", 170f, Found);
            // Reuses the trade dialog's "no" text. Refresh shows it only in rename mode, because
            // founding has nothing to cancel.
            _cancelRename = naming.Button("$inn_trade_confirm_no", 110f, CloseRename);

            _empty = InnangardGui.Note(panel, string.Empty);
            // The member area and the events area are siblings, and Refresh shows exactly one of
            // them at a time.
            _memberArea = InnangardGui.Stack(panel, 0f, false, TextAnchor.UpperLeft, true);
            Grow(_memberArea);
            // Rows are created on demand by Row.Make; RowPool.At and HideFrom let Refresh reuse
            // them across refreshes.
            _rows = new RowPool<Row>(InnangardGui.Scroller(_memberArea, 4f), Row.Make, row => row.Root.gameObject);

            _eventsArea = InnangardGui.Stack(panel, 6f, false, TextAnchor.UpperLeft, true);
            Grow(_eventsArea);
            _kindStrip = InnangardGui.Pages(_eventsArea, EventKinds, PickKind);
            _eventsLimited = InnangardGui.Note(_eventsArea, string.Empty);
            RectTransform eventsScroll = InnangardGui.Scroller(_eventsArea, 2f);
            _eventsText = InnangardGui.Note(eventsScroll, string.Empty);
            _eventsText.supportRichText = true;
            _eventsArea.gameObject.SetActive(false);
        }

        /// <summary>
        /// Flexible in both axes with a preferred width of zero, so the area takes whatever space
        /// is left instead of sizing itself to its content.
        /// </summary>
        private static void Grow(RectTransform area)
        {
            LayoutElement fill = area.gameObject.AddComponent<LayoutElement>();
            fill.flexibleWidth = 1f;
            fill.flexibleHeight = 1f;
            fill.minWidth = 0f;
            fill.preferredWidth = 0f;
        }

        /// <summary>
        /// Clears the per-visit flags, including any pending founding or rename notice, before the
        /// first draw. _eventKind and _renaming are not reset here; Refresh recomputes _renaming.
        /// </summary>
        public void Opened(Frithstone frithstone)
        {
            _renameFilled = false;
            _editingName = false;
            _showingEvents = false;
            _awaitingFound = false;
            _awaitingName = null;
            Refresh(frithstone);
        }

        /// <summary>
        /// Clears _renameFilled so the next Refresh fills the field with the stored clan name.
        /// Refresh runs before focusing, so the form is already active when the field is selected.
        /// </summary>
        private void OpenRename()
        {
            _editingName = true;
            _renameFilled = false;
            Frithstone frithstone = InnangardGui.OpenFor;
            if (frithstone != null)
            {
                Refresh(frithstone);
            }

            _clanName.Select();
            _clanName.ActivateInputField();
        }

        /// <summary>
        /// Typed text stays in the field, but the next OpenRename replaces it with the stored name.
        /// </summary>
        private void CloseRename()
        {
            _editingName = false;
            _clanName.DeactivateInputField();
            Frithstone frithstone = InnangardGui.OpenFor;
            if (frithstone != null)
            {
                Refresh(frithstone);
            }
        }

        /// <summary>
        /// Refresh may turn the view straight back off when the reader is neither founder nor
        /// member.
        /// </summary>
        private void ToggleEvents()
        {
            _showingEvents = !_showingEvents;
            Frithstone frithstone = InnangardGui.OpenFor;
            if (frithstone != null)
            {
                Refresh(frithstone);
            }
        }

        /// <summary>
        /// Called by the kind strip. ShowEvents falls back to 0 when the reader's rank may not read
        /// the picked kind.
        /// </summary>
        private void PickKind(int kind)
        {
            _eventKind = kind;
            Frithstone frithstone = InnangardGui.OpenFor;
            if (frithstone != null)
            {
                Refresh(frithstone);
            }
        }

        /// <summary>
        /// Recomputes the whole tab from the clan ZDO on every call. The panel calls it, and so
        /// does every handler here, using InnangardGui.OpenFor.
        /// </summary>
        public void Refresh(Frithstone frithstone)
        {
            if (frithstone == null)
            {
                return;
            }

            ZDO zdo = frithstone.ClanDataZdo;
            bool founded = ClanRoster.Exists(zdo);
            Player player = Player.m_localPlayer;
            // Zero stands for no local player. A zero asker can never be the founder and leaves
            // the apply button unusable.
            long asker = player != null ? player.GetPlayerID() : 0L;
            // Before founding, the Frithstone's owner counts as the founding player, so only the
            // owner sees the form to found a clan.
            long foundingPlayer = founded ? ClanRoster.FounderOf(zdo) : frithstone.OwnerId;
            bool founder = asker != 0L && asker == foundingPlayer;
            bool mayManage = founder || frithstone.CanManageClan(asker);
            bool member = ClanRoster.IsMember(zdo, asker);
            bool invited = ClanRoster.IsInvited(zdo, asker);
            bool applied = ClanRoster.HasApplication(zdo, asker);

            // Found sets the flag, and the first refresh that sees the clan exist shows the notice
            // once.
            if (_awaitingFound && founded)
            {
                _awaitingFound = false;
                InnangardGui.Notice("$inn_clan_founded_notice", false);
            }

            // Matches the stored name against the cleaned name Found expected. Until they match,
            // or Opened clears the flag, no rename notice is shown.
            if (_awaitingName != null && founded && ClanRoster.NameOf(zdo) == _awaitingName)
            {
                _awaitingName = null;
                InnangardGui.Notice("$inn_clan_renamed", false);
            }

            _heading.text = founded
                ? string.Empty
                : Localization.instance.Localize("$inn_clan_not_founded");
            _heading.gameObject.SetActive(!founded);
            // The first matching case wins. Example: in a founded clan, a visitor who cannot
            // manage, is neither member nor invited and already belongs to another clan gets
            // "$inn_clan_already_member_app" before the pending-application check is reached.
            _note.text = Localization.instance.Localize(founded
                ? (mayManage ? "$inn_clan_manage_desc" : member || invited ? "$inn_clan_member_desc" : ClanRoster.IsMemberOfAnyClan(asker) ? "$inn_clan_already_member_app" : applied ? "$inn_clan_application_pending" : "$inn_clan_apply_desc")
                : founder ? (ClanRoster.IsMemberOfAnyClan(asker) ? "$inn_clan_already_member" : "$inn_clan_founder_desc") : "$inn_clan_not_founder");

            // Only outsiders to every clan may apply. The same button sends or withdraws, labelled
            // by whether an application is already stored.
            bool canApply = founded && !member && !invited && !ClanRoster.IsMemberOfAnyClan(asker);
            _apply.gameObject.SetActive(canApply);
            InnangardGui.Say(_apply, applied ? "$inn_clan_cancel_application" : "$inn_clan_apply");
            InnangardGui.Usable(_apply, asker != 0L);

            // Renaming is offered only when the clan data lives in this stone's own ZDO. A stone
            // whose ClanDataZdo is another object's ZDO shows no rename controls.
            bool editable = founded && frithstone.Net != null && frithstone.Net.IsValid() && zdo == frithstone.Net.GetZDO();
            bool renaming = founded && founder && editable;
            // Founding is offered to the owner of an unfounded stone who is not already in some
            // clan.
            bool showForm = !founded && founder && !ClanRoster.IsMemberOfAnyClan(asker);
            // Leaves rename mode whenever its conditions lapse, for example when the stone stops
            // being editable.
            if (!renaming)
            {
                _editingName = false;
            }

            // One form serves both purposes: it is shown to found a clan, or while a rename is
            // being edited. The Found button's text switches to match.
            _form.SetActive(showForm || (renaming && _editingName));
            InnangardGui.Say(_create, renaming ? "$inn_clan_rename_save" : "$inn_clan_found");
            _cancelRename.gameObject.SetActive(renaming);
            if (renaming && _editingName && !_renameFilled)
            {
                _renameFilled = true;
                _clanName.text = ClanRoster.NameOf(zdo);
            }

            // Found reads this to decide between a rename request and a create request.
            _renaming = renaming;
            // The founder reads events as a Jarl whatever rank is stored; everyone else reads at
            // their stored clan rank.
            ClanRoster.Rank view = founder ? ClanRoster.Rank.Jarl : frithstone.ClanRankOf(asker);
            // Only the founder and enrolled members may open the events view; anyone else is
            // forced back to the roster.
            bool founderView = founded && (founder || member);
            if (!founderView)
            {
                _showingEvents = false;
            }
            _renameOpen.gameObject.SetActive(renaming && !_editingName);
            _eventsButton.gameObject.SetActive(founderView);
            InnangardGui.Chosen(_eventsButton, _showingEvents);
            // Hides the whole tools row when both of its buttons are hidden, so no empty strip is
            // left above the roster.
            _tools.SetActive(_renameOpen.gameObject.activeSelf || _eventsButton.gameObject.activeSelf);
            _memberArea.gameObject.SetActive(!_showingEvents);
            _eventsArea.gameObject.SetActive(_showingEvents);
            // The events view returns early. _shown and the rows keep their last state, hidden
            // inside the member area.
            if (_showingEvents)
            {
                _empty.gameObject.SetActive(false);
                ShowEvents(zdo, view);
                return;
            }

            if (founded)
            {
                Gather(frithstone, zdo, mayManage);
            }
            else
            {
                _shown.Clear();
            }

            _empty.text = Localization.instance.Localize("$inn_clan_empty");
            // Shown to managers when the roster holds at most one line, typically only the
            // founder.
            _empty.gameObject.SetActive(founded && mayManage && _shown.Count <= 1);

            for (int i = 0; i < _shown.Count; i++)
            {
                _rows.At(i).Show(_shown[i], frithstone, asker, founder, mayManage);
            }

            // Hides pooled rows left over from an earlier, longer roster.
            _rows.HideFrom(_shown.Count);
        }

        // Tells which kind of entry an action belongs to; anything else counts
        // as general.
        private static int KindOf(string action)
        {
            // The prefix tests run in order. Examples: "raid-started" gives 4,
            // "clan-root-recovered" gives 3, "membership-…" and "rank-assigned" give 2, and an
            // empty action falls through to 1. Callers replace a null action with an empty string
            // first.
            switch (action)
            {
                default:
                    return action.StartsWith("village-") || action == "clan-root-recovered" ? 3
                        : action.StartsWith("alliance-") || action.StartsWith("war-") || action.StartsWith("raid-") || action.StartsWith("defense-") ? 4
                        : action.StartsWith("member") || action.StartsWith("invite") || action.StartsWith("invitation") || action == "rank-assigned" ? 2
                        : 1;
            }
        }

        // Every member reads the clan's general events, while entries about
        // membership, villages or diplomacy stay with the ranks holding the
        // rights that deal with them.
        private static bool MayRead(int kind, ClanRoster.Rank rank)
        {
            // Kind 2 needs any one of invite, remove or assign rights; kind 4 needs trade or
            // defence rights. Kind 1, and any other number including 0, is readable by every rank.
            var permissions = ClanRoster.PermissionsFor(rank);
            switch (kind)
            {
                case 2:
                    return (permissions & (ClanRoster.Permission.InviteMembers | ClanRoster.Permission.RemoveMembers | ClanRoster.Permission.AssignRoles)) != 0;
                case 3:
                    return (permissions & ClanRoster.Permission.ManageSettlements) != 0;
                case 4:
                    return (permissions & (ClanRoster.Permission.ManageTrade | ClanRoster.Permission.DefendSettlements)) != 0;
                default:
                    return true;
            }
        }

        // Kinds the reader's rank may not read are hidden from the strip, and a
        // note says that part of the history is withheld.
        private void ShowEvents(ZDO zdo, ClanRoster.Rank rank)
        {
            // A picked kind the rank may not read falls back to all kinds before the strip is
            // drawn.
            if (_eventKind > 0 && !MayRead(_eventKind, rank))
            {
                _eventKind = 0;
            }

            _kindStrip.Select(_eventKind, false);
            bool limited = false;
            // Strip index equals kind number. "All" at index 0 is always shown, and any hidden
            // kind sets the withheld note.
            for (int i = 0; i < _kindStrip.Count; i++)
            {
                bool visible = i == 0 || MayRead(i, rank);
                limited |= !visible;
                _kindStrip.Show(i, visible);
            }

            _eventsLimited.text = limited ? Localization.instance.Localize("$inn_clan_events_limited") : string.Empty;
            _eventsLimited.gameObject.SetActive(limited);
            // EventsText filters by rank again, so "all" also leaves out kinds this rank may not
            // read.
            _eventsText.text = EventsText(zdo, rank, _eventKind);
        }

        /// <summary>
        /// Whether the press withdraws or sends is decided from the stored application at click
        /// time. The notice appears at once; the result arrives with a later refresh.
        /// </summary>
        private void ApplyForMembership()
        {
            Frithstone frithstone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (frithstone == null || player == null)
            {
                return;
            }

            bool cancel = ClanRoster.HasApplication(frithstone.ClanDataZdo, player.GetPlayerID());
            InnangardGui.Notice(cancel ? "$inn_clan_application_cancelling" : "$inn_clan_application_sending", false);
            frithstone.RequestClanMembershipApplication(player.GetPlayerID(), !cancel, player.GetPlayerName());
        }

        private void Found()
        {
            Frithstone frithstone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (frithstone == null || player == null)
            {
                return;
            }

            // The raw field text goes to the request, while the trimmed and cleaned form is what
            // Refresh expects to find stored. If cleaning leaves nothing, no rename notice is
            // awaited.
            string form = (_clanName.text ?? string.Empty).Trim();
            if (_renaming)
            {
                frithstone.RequestRenameClan(player.GetPlayerID(), _clanName.text);
                string wanted = ClanRoster.CleanName(form, 24);
                _awaitingName = wanted.Length > 0 ? wanted : null;
                // Closes the editor straight away; the new name only appears once the rename comes
                // back.
                CloseRename();
                return;
            }

            // Set before sending so the first refresh that finds the clan announces the founding.
            _awaitingFound = true;
            frithstone.RequestCreateClan(player.GetPlayerID(), _clanName.text);
        }

        // The roster is shown in full when a member may manage it, which is what
        // makes inviting possible: the founder can name anyone currently in the
        // world, not only those already enrolled. Anyone else sees the enrolled
        // members and their own invitation, so nothing about other players is
        // spread further than the clan's own claims already do.
        private void Gather(Frithstone stone, ZDO zdo, bool mayManage)
        {
            // Builds the roster in passes: online peers first, then enrolled members, the absent
            // founder, invitations and applications. Each later pass skips ids already listed, so
            // a peer's live name and flags win over stored ones.
            _shown.Clear();
            List<ClanRoster.Member> enrolled = ClanRoster.Read(zdo);
            List<ClanRoster.Application> applicants = ClanRoster.Applications(zdo);

            if (ZNet.instance != null)
            {
                foreach (ZNet.PlayerInfo peer in ZNet.instance.GetPlayerList())
                {
                    // A zero id means the peer's character is not loaded yet, and that peer is
                    // skipped until a later refresh.
                    long identity = PlayerIdOf(peer);
                    ClanRoster.Member current = enrolled.Find(item => item.PlayerId == identity);
                    bool invited = ClanRoster.IsInvited(zdo, identity);
                    // Applications are only ever flagged for managers.
                    bool applied = mayManage && applicants.Exists(item => item.PlayerId == identity);
                    // Non-managers see an online peer only if that peer is enrolled, or is the
                    // local player holding an invitation.
                    if (identity == 0L || (!mayManage && current == null && !applied && (identity != Player.m_localPlayer?.GetPlayerID() || !invited)))
                    {
                        continue;
                    }

                    _shown.Add(new Entry
                    {
                        Id = identity,
                        Name = peer.m_name,
                        Rank = current != null ? current.Rank : ClanRoster.Rank.None,
                        Founder = identity == ClanRoster.FounderOf(zdo),
                        Invitation = invited,
                        WarParticipant = ClanRoster.IsWarParticipant(zdo, identity),
                        Application = applied
                    });
                }
            }

            // Members who happen to be in elsewhere in the world are still
            // members; leaving them out would make a full clan look empty.
            foreach (ClanRoster.Member member in enrolled)
            {
                if (_shown.Exists(item => item.Id == member.PlayerId))
                {
                    continue;
                }

                _shown.Add(new Entry
                {
                    Id = member.PlayerId,
                    Name = member.Name,
                    Rank = member.Rank,
                    Founder = member.PlayerId == ClanRoster.FounderOf(zdo),
                    WarParticipant = ClanRoster.IsWarParticipant(zdo, member.PlayerId)
                });
            }

            // The founder belongs in the clan even while away, and is never
            // "nobody" to the people who look after the roster.
            long clanFounder = ClanRoster.FounderOf(zdo);
            // An absent founder who is not in the member list still gets a Jarl line, named by the
            // localized founder label.
            if (clanFounder != 0L && !_shown.Exists(item => item.Id == clanFounder))
            {
                _shown.Add(new Entry
                {
                    Id = clanFounder,
                    Name = Localization.instance.Localize("$inn_clan_founder"),
                    Rank = ClanRoster.Rank.Jarl,
                    Founder = true
                });
            }

            foreach (ClanRoster.Invitation invitation in ClanRoster.Invitations(zdo))
            {
                // Non-managers see only their own invitation.
                if (!mayManage && invitation.PlayerId != Player.m_localPlayer?.GetPlayerID())
                {
                    continue;
                }
                if (!_shown.Exists(item => item.Id == invitation.PlayerId))
                {
                    _shown.Add(new Entry { Id = invitation.PlayerId, Name = invitation.Name, Rank = ClanRoster.Rank.None, Invitation = true });
                }
            }

            foreach (ClanRoster.Application application in applicants)
            {
                // Applications reach the roster only when the viewer may manage it.
                if (mayManage && !_shown.Exists(item => item.Id == application.PlayerId))
                {
                    _shown.Add(new Entry { Id = application.PlayerId, Name = application.Name, Rank = ClanRoster.Rank.None, Application = true });
                }
            }

            // Marked after all passes, so a successor from any source is flagged.
            long successor = ClanRoster.SuccessorOf(zdo);
            foreach (Entry entry in _shown)
            {
                entry.Successor = entry.Id == successor;
            }

            // The jarl first, then by rank, then by name.
            _shown.Sort((a, b) =>
            {
                if (a.Founder != b.Founder)
                {
                    return a.Founder ? -1 : 1;
                }

                if (a.Rank != b.Rank)
                {
                    return RankOrder(b.Rank).CompareTo(RankOrder(a.Rank));
                }

                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Used only for sorting; an unknown or None rank sorts lowest.
        /// </summary>
        private static int RankOrder(ClanRoster.Rank rank)
        {
            switch (rank)
            {
                case ClanRoster.Rank.Jarl:
                    return 4;
                case ClanRoster.Rank.Hersir:
                    return 3;
                case ClanRoster.Rank.Bondi:
                    return 2;
                case ClanRoster.Rank.Hirdman:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Hirdman and any rank not listed share the Hirdman key. Row.Show asks only for enrolled
        /// lines, and shows the founder as Jarl.
        /// </summary>
        private static string RankKey(ClanRoster.Rank rank)
        {
            switch (rank)
            {
                case ClanRoster.Rank.Jarl:
                    return "$inn_clan_rank_jarl";
                case ClanRoster.Rank.Hersir:
                    return "$inn_clan_rank_hersir";
                case ClanRoster.Rank.Bondi:
                    return "$inn_clan_rank_bondi";
                default:
                    return "$inn_clan_rank_hirdman";
            }
        }

        /// <summary>
        /// Supplies the hover hint describing what the shown rank may do.
        /// </summary>
        private static string RankPowersKey(ClanRoster.Rank rank)
        {
            switch (rank)
            {
                case ClanRoster.Rank.Jarl:
                    return "$inn_clan_rank_jarl_may";
                case ClanRoster.Rank.Hersir:
                    return "$inn_clan_rank_hersir_may";
                case ClanRoster.Rank.Bondi:
                    return "$inn_clan_rank_bondi_may";
                default:
                    return "$inn_clan_rank_hirdman_may";
            }
        }

        // The action carries the subject separately, so the line can say who the
        // event is about as well as who did it. Anything a later version raises
        // falls back to a readable form of the word itself.
        private static string EventsText(ZDO zdo, ClanRoster.Rank rank, int onlyKind)
        {
            // Filters the stored events by kind and reader rank, then builds one coloured,
            // localized line per entry. The local functions PlayerOf and DetailOf, declared after
            // the return, read the names and places maps, which are filled before the loop calls
            // them.
            List<ClanRoster.Event> entries = ClanRoster.Events(zdo);
            entries = entries.FindAll(item =>
            {
                int kind = KindOf(item.Action ?? string.Empty);
                return MayRead(kind, rank) && (onlyKind == 0 || kind == onlyKind);
            });
            if (entries.Count == 0)
            {
                return Localization.instance.Localize("$inn_clan_audit_empty");
            }

            string ActionOf(string value)
            {
                // Builds the key from the action with dashes turned to underscores. A result that
                // still contains the key prefix counts as untranslated and becomes title case:
                // "raid-started" reads as "Raid Started".
                string localized = Localization.instance.Localize("$inn_clan_audit_" + value.Replace('-', '_'));
                if (!localized.Contains("inn_clan_audit_"))
                {
                    return localized;
                }

                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Replace('-', ' '));
            }

            // The records stand by identity. They are read back as names where a
            // name is known: players in the world now, those who hold a place in
            // the clan, and the jarl.
            var names = new Dictionary<long, string>();
            long founderId = ClanRoster.FounderOf(zdo);
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                names[local.GetPlayerID()] = local.GetPlayerName();
            }

            if (ZNet.instance != null)
            {
                foreach (ZNet.PlayerInfo peer in ZNet.instance.GetPlayerList())
                {
                    long identity = PlayerIdOf(peer);
                    if (identity != 0L && !string.IsNullOrEmpty(peer.m_name))
                    {
                        names[identity] = peer.m_name;
                    }
                }
            }

            foreach (ClanRoster.Invitation invitation in ClanRoster.Invitations(zdo))
            {
                if (invitation.Name.Length > 0)
                {
                    names[invitation.PlayerId] = invitation.Name;
                }
            }

            foreach (ClanRoster.Member member in ClanRoster.Read(zdo))
            {
                if (member.Name.Length > 0)
                {
                    names[member.PlayerId] = member.Name;
                }
            }

            // What an entry says about a place, by the place's own name.
            var places = new Dictionary<string, string>();
            // Settlement codes read back as the settlement's name.
            foreach (FrithstoneRegistry.Record frithstone in FrithstoneRegistry.All())
            {
                if (frithstone.SettlementCode.Length > 0 && !string.IsNullOrWhiteSpace(frithstone.Name))
                {
                    places[frithstone.SettlementCode] = frithstone.Name;
                }

                // Clan record ids read back as the clan's name.
                if (frithstone.ClanRecordId.Length == 32 && !string.IsNullOrWhiteSpace(frithstone.ClanName))
                {
                    places[frithstone.ClanRecordId] = frithstone.ClanName;
                }
            }

            var lines = new List<string>();
            foreach (ClanRoster.Event item in entries)
            {
                int kind = KindOf(item.Action ?? string.Empty);
                string action = ActionOf(item.Action ?? string.Empty);
                string who = PlayerOf(item.ActorId);
                string whom = PlayerOf(item.SubjectId);
                string detail = DetailOf(item, whom);
                if (detail.Length > 0)
                {
                    detail = " — " + detail;
                }

                // kind is between 1 and 4 here, so each tag gets a colour and a label from the
                // matching arrays.
                string tag = "<color=" + KindColours[kind] + ">" + Localization.instance.Localize(EventKinds[kind]) + "</color>  ";
                // When actor and subject are the same, the self format takes two arguments instead
                // of three.
                string sentence = item.ActorId == item.SubjectId
                    ? string.Format(Localization.instance.Localize("$inn_clan_audit_line_self"), who, action)
                    : string.Format(Localization.instance.Localize("$inn_clan_audit_line"), who, whom, action);
                lines.Add(tag + sentence + detail);
            }
            // Lines keep the order in which ClanRoster.Events returned them.
            return string.Join("\n", lines);

            string PlayerOf(long id)
            {
                // Resolution order: a known name, then the founder label for the founder's id,
                // otherwise the unknown-player label.
                return names.TryGetValue(id, out string known) ? known : id == founderId ? Localization.instance.Localize("$inn_clan_founder") : Localization.instance.Localize("$inn_clan_unknown_player");
            }

            // A place name is tried first, so even id-storing actions can read as a place.
            // Otherwise a spaceless detail of an id-storing action is dropped, and a detail equal
            // to the subject's name is dropped so the line does not repeat it.
            string DetailOf(ClanRoster.Event item, string subject)
            {
                string stored = item.Detail ?? string.Empty;
                if (stored.Length == 0)
                {
                    return string.Empty;
                }

                if (places.TryGetValue(stored, out string place))
                {
                    return place;
                }

                // A village, raid, defence, or recovery records ids; what it did
                // stands alone. Any other detail shows as it stands unless it
                // only repeats the subject.
                if (StoresId(item.Action) && stored.IndexOf(' ') < 0)
                {
                    return string.Empty;
                }

                return stored == subject ? string.Empty : stored;
            }
        }

        // Actions whose detail is an id rather than readable text.
        private static bool StoresId(string action)
        {
            // Compares the action to a fixed list. A null action reaches the default branch,
            // matches none of them and yields false.
            switch (action)
            {
                default:
                    return action == "village-linked" || action == "village-link-approved" || action == "raid-started" || action == "raid-ended" || action == "defense-joined" || action == "defense-ended" || action == "defense-requested" || action == "clan-root-recovered" || action == "alliance-trade-enabled" || action == "alliance-trade-disabled";
            }
        }

        // The local player is known directly; anyone else's id is read from their
        // character's ZDO. Zero means the player has not loaded yet, and the next
        // refresh can try again.
        private static long PlayerIdOf(ZNet.PlayerInfo peer)
        {
            // The local player is matched by character ZDOID. Anyone else needs their character
            // ZDO loaded on this machine, which holds the player id.
            Player player = Player.m_localPlayer;
            if (player != null && player.GetZDOID() == peer.m_characterID)
            {
                return player.GetPlayerID();
            }

            ZDO characterZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (characterZdo == null)
            {
                return 0L;
            }

            return characterZdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        // One line of the roster: who it is, what they are, and the part each is
        // allowed to play. The buttons are the same wherever the line stands.
        private sealed class Row
        {
            /// <summary>
            /// Handed to RowPool, which shows and hides this object.
            /// </summary>
            internal RectTransform Root;
            private Text _name;
            private Text _rank;
            private Button _change;
            private Button _remove;
            private Button _decline;
            private Button _successorButton;
            /// <summary>
            /// The fields below cache the last Show call so the button handlers know whose line
            /// this is and what the viewer may do with it.
            /// </summary>
            private long _subject;
            private ClanRoster.Rank _held;
            private Frithstone _stone;
            private long _asker;
            private bool _founder;
            private bool _mayManage;
            private bool _mayChangeRank;
            private bool _invitation;
            private bool _application;
            private bool _successor;
            private bool _founderSubject;
            private bool _warParticipant;

            /// <summary>
            /// Builds the widgets in a fixed order: name, rank text, then change, remove, decline
            /// and successor buttons. Show sets their labels and visibility.
            /// </summary>
            internal static Row Make(RectTransform parent)
            {
                var row = new Row();
                RowWidget built = InnangardGui.Row(parent, string.Empty, 32f);
                row.Root = built.Root;
                row._name = built.Label;
                row._rank = built.Value(NameWidth, 16, TextAnchor.MiddleRight);
                row._change = built.Button("$inn_clan_add_member", ButtonWidth, row.Change);
                row._remove = built.Button("$inn_clan_remove", 120f, row.Remove);
                row._decline = built.Button("$inn_clan_decline", 130f, row.Decline);
                row._successorButton = built.Button("$inn_clan_nominate_successor", 125f, row.Succeed);
                return row;
            }

            /// <summary>
            /// Falls back to the tab's label when the clan has no usable name.
            /// </summary>
            private string ClanName()
            {
                string name = _stone != null ? ClanRoster.NameOf(_stone.ClanDataZdo) : string.Empty;
                return string.IsNullOrWhiteSpace(name) ? Localization.instance.Localize("$inn_clan_tab") : name;
            }

            private static string Ask(string key, params object[] args)
            {
                return string.Format(Localization.instance.Localize(key), args);
            }

            /// <summary>
            /// The Jarl test uses the asker's stored rank, not the founder flag. Example: a Jarl
            /// moves a Bondi to Hirdman, while anyone else moves a Hersir to Hirdman, because only
            /// Hirdman maps to Bondi.
            /// </summary>
            private ClanRoster.Rank NextRank()
            {
                // The jarl cycles a member through Hirdman -> Hersir -> Bondi and
                // back to Hirdman; anyone else only switches between Hirdman and
                // Bondi.
                if (_stone != null && _stone.ClanRankOf(_asker) == ClanRoster.Rank.Jarl)
                {
                    if (_held == ClanRoster.Rank.Hirdman)
                    {
                        return ClanRoster.Rank.Hersir;
                    }

                    return _held == ClanRoster.Rank.Hersir ? ClanRoster.Rank.Bondi : ClanRoster.Rank.Hirdman;
                }

                return _held == ClanRoster.Rank.Hirdman ? ClanRoster.Rank.Bondi : ClanRoster.Rank.Hirdman;
            }

            private static string MakeKey(ClanRoster.Rank rank)
            {
                switch (rank)
                {
                    case ClanRoster.Rank.Hersir:
                        return "$inn_clan_make_hersir";
                    case ClanRoster.Rank.Bondi:
                        return "$inn_clan_make_bondi";
                    default:
                        return "$inn_clan_make_hirdman";
                }
            }

            /// <summary>
            /// Branches in the same order Show uses for the label: accept an application, accept
            /// one's own invitation, leave the clan after confirmation, otherwise invite or change
            /// rank as a manager.
            /// </summary>
            private void Change()
            {
                if (_stone == null || _asker == 0L || _subject == 0L)
                {
                    return;
                }

                // Values are copied into locals so the confirmation callback acts on the line that
                // was clicked, even if a refresh reuses this row meanwhile.
                Frithstone stone = _stone;
                long asker = _asker;
                long subject = _subject;
                string name = _name.text;
                if (_application)
                {
                    // Not gated by _mayManage; Show makes the button usable only for the founder.
                    stone.RequestClanMembershipApplicationDecision(asker, subject, true);
                }
                else if (_invitation && subject == asker)
                {
                    stone.RequestClanInvitationAnswer(asker, true, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : string.Empty);
                }
                else if (subject == asker && _held != ClanRoster.Rank.None)
                {
                    InnangardGui.Confirm(Ask("$inn_clan_leave_ask", ClanName()), "$inn_clan_leave", () => stone.RequestLeaveClan(asker));
                }
                else
                {
                    if (!_mayManage)
                    {
                        return;
                    }

                    // A rankless line that reaches here is an online non-member, so the press
                    // sends an invitation under the displayed name.
                    if (_held == ClanRoster.Rank.None)
                    {
                        stone.RequestClanInvite(asker, subject, name);
                    }
                    else if (_mayChangeRank)
                    {
                        stone.RequestClanMember(asker, subject, NextRank(), name);
                    }
                }
            }

            /// <summary>
            /// Declining an application needs no manage rights here; Show limits it to the founder.
            /// Cancelling an invitation is sent at once, while removing a member asks for
            /// confirmation first.
            /// </summary>
            private void Remove()
            {
                if (_stone == null || _asker == 0L || _subject == 0L)
                {
                    return;
                }

                Frithstone stone = _stone;
                long asker = _asker;
                long subject = _subject;
                string name = _name.text;
                if (_application)
                {
                    stone.RequestClanMembershipApplicationDecision(asker, subject, false);
                    return;
                }
                if (!_mayManage)
                {
                    return;
                }

                if (_invitation)
                {
                    stone.RequestClanMember(asker, subject, ClanRoster.Rank.None, name);
                    return;
                }

                InnangardGui.Confirm(Ask("$inn_clan_remove_ask", name, ClanName()), "$inn_clan_remove", () => stone.RequestClanMember(asker, subject, ClanRoster.Rank.None, name));
            }

            /// <summary>
            /// Acts only on the viewer's own line. It declines an invitation, or otherwise toggles
            /// the member's war participation.
            /// </summary>
            private void Decline()
            {
                if (_stone == null || _asker == 0L || _subject != _asker)
                {
                    return;
                }

                if (_invitation)
                {
                    _stone.RequestClanInvitationAnswer(_asker, false, string.Empty);
                }
                else
                {
                    _stone.RequestClanWarParticipation(_asker, !_warParticipant);
                }
            }

            /// <summary>
            /// On their own line, a nominated successor accepts after confirming. On anyone else's
            /// line, the founder clears an existing nomination by sending 0, or nominates that
            /// player after confirmation.
            /// </summary>
            private void Succeed()
            {
                if (_stone == null || _asker == 0L || _subject == 0L)
                {
                    return;
                }

                Frithstone stone = _stone;
                long asker = _asker;
                long subject = _subject;
                if (_successor && subject == asker)
                {
                    InnangardGui.Confirm(Ask("$inn_clan_succession_ask", ClanName()), "$inn_clan_accept_succession", () => stone.RequestAcceptClanSuccession(asker));
                    return;
                }
                if (_founder && !_founderSubject)
                {
                    if (_successor)
                    {
                        stone.RequestNominateClanSuccessor(asker, 0L);
                        return;
                    }

                    InnangardGui.Confirm(Ask("$inn_clan_nominate_ask", _name.text), "$inn_clan_nominate_successor", () => stone.RequestNominateClanSuccessor(asker, subject));
                }
            }

            /// <summary>
            /// Stores the entry, works out the viewer's rights for this line, and then sets every
            /// label, hint, visibility and usability from them.
            /// </summary>
            internal void Show(Entry entry, Frithstone stone, long asker, bool founder, bool mayManage)
            {
                _subject = entry.Id;
                _held = entry.Rank;
                _stone = stone;
                _asker = asker;
                _founder = founder;
                _invitation = entry.Invitation;
                _successor = entry.Successor;
                _founderSubject = entry.Founder;
                _warParticipant = entry.WarParticipant;
                _application = entry.Application;

                ClanRoster.Rank asking = _stone.ClanRankOf(_asker);
                ClanRoster.Permission permissions = ClanRoster.PermissionsFor(asking);
                // Never true for the founder's line. A rankless line needs the invite right; a
                // member's line needs ClanRoster.MayManageRank for that rank.
                _mayManage = mayManage && !entry.Founder && (entry.Rank == ClanRoster.Rank.None
                    ? (permissions & ClanRoster.Permission.InviteMembers) != 0
                    : ClanRoster.MayManageRank(asking, entry.Rank));
                // Changing a rank additionally needs the assign-roles right.
                _mayChangeRank = _mayManage && entry.Rank != ClanRoster.Rank.None
                    && (permissions & ClanRoster.Permission.AssignRoles) != 0;
                _name.text = string.IsNullOrEmpty(entry.Name) ? entry.Id.ToString() : entry.Name;
                bool enrolled = !entry.Application && !entry.Invitation && (entry.Founder || entry.Rank != ClanRoster.Rank.None);
                ClanRoster.Rank displayRank = entry.Founder ? ClanRoster.Rank.Jarl : entry.Rank;
                // Checked in order: application, invitation, enrolled rank, otherwise not a
                // member. A founder placeholder reads as Jarl.
                _rank.text = Localization.instance.Localize(entry.Application ? "$inn_clan_application_label" : entry.Invitation ? "$inn_clan_invitation_pending" : enrolled ? ClanMembersSection.RankKey(displayRank) : "$inn_clan_not_member");
                InnangardGui.Hint(_rank, enrolled ? ClanMembersSection.RankPowersKey(displayRank) : null);

                bool oneself = entry.Id == asker;
                bool managesSelf = !entry.Application && !entry.Invitation && entry.Rank != ClanRoster.Rank.None && !oneself;
                // Example: an online non-member reads "add member", one's own enrolled line reads
                // "leave", and another member reads the next rank, such as "make Hersir" for a
                // Hirdman when the viewer is Jarl.
                string changeKey = entry.Application ? "$inn_clan_application_invite" : entry.Invitation && oneself ? "$inn_clan_accept"
                    : entry.Invitation ? "$inn_clan_invited"
                    : entry.Rank == ClanRoster.Rank.None ? "$inn_clan_add_member"
                    : oneself ? "$inn_clan_leave"
                    : MakeKey(NextRank());
                InnangardGui.Say(_change, changeKey);
                InnangardGui.Hint(_change, managesSelf && _mayChangeRank ? Ask("$inn_clan_make_hint", _name.text, Localization.instance.Localize(ClanMembersSection.RankKey(NextRank()))) : null);
                // Application lines show it only to the founder. The founder's own line never
                // shows it, and invitation lines show it only to the invited player.
                _change.gameObject.SetActive(entry.Application ? founder : !entry.Founder && (!entry.Invitation || oneself));
                // Leaving is usable on one's own line unless one is the founder.
                InnangardGui.Usable(_change, entry.Application ? founder : entry.Invitation ? oneself
                    : entry.Rank == ClanRoster.Rank.None ? _mayManage : oneself ? !entry.Founder : _mayChangeRank);

                // Hidden on the founder's line and on the viewer's own line; invitation lines show
                // it only to managers.
                _remove.gameObject.SetActive(entry.Application ? founder : entry.Invitation ? mayManage && !oneself : entry.Rank != ClanRoster.Rank.None && !entry.Founder && !oneself);
                InnangardGui.Say(_remove, entry.Application ? "$inn_clan_application_decline" : entry.Invitation ? "$inn_clan_cancel_invite" : "$inn_clan_remove");
                InnangardGui.Usable(_remove, entry.Application ? founder : entry.Invitation ? mayManage && !oneself : _mayManage && !oneself && entry.Rank != ClanRoster.Rank.None);

                // Membership is read from the ZDO, not from the entry's rank.
                bool remainingMember = oneself && !entry.Invitation && ClanRoster.IsMember(_stone.ClanDataZdo, asker);
                bool showDecline = !entry.Application && (entry.Invitation && oneself || remainingMember);
                _decline.gameObject.SetActive(showDecline);
                // Outside an invitation, this button is the war-participation toggle and is drawn
                // as chosen while the member takes part.
                bool warDecision = !entry.Invitation;
                InnangardGui.Say(_decline, warDecision ? "$inn_clan_wars" : "$inn_clan_decline");
                InnangardGui.Chosen(_decline, warDecision && _warParticipant);
                InnangardGui.Usable(_decline, entry.Invitation && oneself || remainingMember);
                InnangardGui.Hint(_decline, showDecline && warDecision ? (_warParticipant ? "$inn_clan_wars_in_hint" : "$inn_clan_wars_out_hint") : null);
                bool acceptSuccession = entry.Successor && oneself;
                // The founder may nominate any enrolled non-founder. The label turns into "cancel"
                // when that line is already the successor.
                bool appointSuccessor = founder && !entry.Founder && entry.Rank != ClanRoster.Rank.None;
                _successorButton.gameObject.SetActive(!entry.Application && (acceptSuccession || appointSuccessor));
                InnangardGui.Say(_successorButton, acceptSuccession ? "$inn_clan_accept_succession" : entry.Successor ? "$inn_clan_cancel_successor" : "$inn_clan_nominate_successor");
                InnangardGui.Usable(_successorButton, acceptSuccession || appointSuccessor);
                InnangardGui.Hint(_successorButton, acceptSuccession ? "$inn_clan_accept_succession_hint" : appointSuccessor ? (entry.Successor ? "$inn_clan_cancel_successor_hint" : "$inn_clan_nominate_successor_hint") : null);
            }
        }
    }
}
