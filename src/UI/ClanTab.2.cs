/*
 * Builds the clan panel shown for a frithstone. The panel has a strip of four group buttons that
 * switch between section pages, and a members section that lists players with action buttons on
 * each row. ClanTab builds every page once in Build. Opened and Refresh then work out which group
 * buttons the local player may see, from clan membership and stone ownership, and pass the call on
 * to the selected section only. ClanMembersSection.Refresh works out the local player's role,
 * fills its text notes, gathers and sorts entries, and binds them to pooled rows. Row buttons do
 * not edit the roster; they send requests through the Frithstone.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>
/// The same index lines up _sections, the label keys in Build, _buttons and _pages, so reordering
/// one of these means reordering all of them.
/// </summary>
internal sealed class ClanTab : IPanelTab
{
    public string LabelKey => "$inn_clan_tab";
    public bool Available => true;
    /// <summary>
    /// Order matters to Visible: sections 0 and 1 can be shown to the stone owner, while sections 2
    /// and 3 need clan membership.
    /// </summary>
    private readonly IPanelTab[] _sections = {
        new ClanMembersSection(), new ClanVillagesTab(), new ClanDiplomacyTab(), new ClanDefenseTab()
    };
    private readonly List<Button> _buttons = new List<Button>();
    private readonly List<RectTransform> _pages = new List<RectTransform>();
    private RectTransform _groupStrip;
    private LayoutElement _groupSize;
    /// <summary>
    /// Stays -1 until Build runs, so Opened and Refresh skip forwarding to a section before any
    /// page exists.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// The stone last passed to Opened; Refresh compares against it to tell when a different stone
    /// has been opened.
    /// </summary>
    private Frithstone _stone;
    public void Build(RectTransform body)
    {
        // Clearing first lets a repeated Build start the index-aligned lists from empty.
        _buttons.Clear(); _pages.Clear();
        // The group strip is fixed at 38 units high. SyncMemberSections sets that height to 0 when
        // the strip is hidden, so the layout collapses instead of leaving a gap.
        RectTransform content = InnangardGui.Stack(body, 8.0f, childExpands: true); _groupStrip = InnangardGui.Rows(content, 6.0f, childExpands: true); _groupSize = _groupStrip.gameObject.AddComponent<LayoutElement>(); _groupSize.minHeight = 38.0f; _groupSize.preferredHeight = 38.0f; _groupSize.flexibleHeight = 0.0f;
        string[] labels = { "$inn_clan_group_members", "$inn_clan_group_villages", "$inn_clan_group_diplomacy", "$inn_clan_group_defense" };
        for (int i = 0; i < _sections.Length; i++)
        {
            // The lambda needs its own copy of the index; capturing the shared loop variable would
            // make every button call Select(4), which the bounds check ignores.
            int index = i;
            Button button = InnangardGui.Press(_groupStrip, Localization.instance.Localize(labels[i]), 150.0f, 34.0f, () => Select(index)); _buttons.Add(button);
            // Every page except the first starts inactive, and each section builds into its own
            // page.
            RectTransform page = InnangardGui.Stack(content, 0.0f, childExpands: true); LayoutElement size = page.gameObject.AddComponent<LayoutElement>(); size.flexibleWidth = 1.0f; size.flexibleHeight = 1.0f; size.minHeight = 60.0f; _pages.Add(page); if (i != 0) page.gameObject.SetActive(false); _sections[i].Build(page);
        }
        // Sets the first group directly rather than through Select, so no section receives Opened
        // while the panel is being built.
        _selected = 0; InnangardGui.Chosen(_buttons[0], true);
    }
    /// <summary>
    /// Only the selected section is opened here; the other sections get Opened later, when Select
    /// switches to them.
    /// </summary>
    public void Opened(Frithstone frithstone) { _stone = frithstone; SyncMemberSections(frithstone); if (_selected >= 0) _sections[_selected].Opened(frithstone); }
    public void Refresh(Frithstone frithstone)
    {
        // A different non-null stone counts as a fresh open. Otherwise, or when the stone is null,
        // only button visibility is resynced, and a null stone hides the whole strip.
        if (frithstone != null && frithstone != _stone) Opened(frithstone); else SyncMemberSections(frithstone);
        if (_selected >= 0) _sections[_selected].Refresh(frithstone);
    }
    private void SyncMemberSections(Frithstone frithstone)
    {
        // localId is 0 when there is no local player. The owner check rejects 0, so an unowned
        // stone (OwnerId 0) never counts as owned.
        long localId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L; bool open = frithstone != null && ClanRoster.IsMember(frithstone.ClanDataZdo, localId), owner = frithstone != null && localId != 0L && frithstone.OwnerId == localId; bool visibleGroups = open || owner;
        if (_groupStrip != null) _groupStrip.gameObject.SetActive(visibleGroups);
        // Zeroing the preferred and minimum height makes the hidden strip take no space.
        if (_groupSize != null) { _groupSize.minHeight = visibleGroups ? 38.0f : 0.0f; _groupSize.preferredHeight = visibleGroups ? 38.0f : 0.0f; }
        for (int i = 0; i < _buttons.Count; i++) if (_buttons[i] != null) _buttons[i].gameObject.SetActive(Visible(i, open, owner));
        // If the selected group has just become hidden, the panel falls back to group 0, which is
        // never reset here because it is visible whenever the strip is.
        if (_selected > 0 && !Visible(_selected, open, owner)) Select(0);
    }
    /// <summary>
    /// Groups 0 and 1 show for a member or the owner; groups 2 and 3 show for members only. For
    /// example, an owner who is not in the clan sees two buttons.
    /// </summary>
    private static bool Visible(int index, bool member, bool owner) { return index <= 1 ? member || owner : member; }
    private void Select(int index)
    {
        // Out-of-range indices are ignored, and so is reselecting the current group, so the
        // section is not opened twice.
        if (index < 0 || index >= _sections.Length || index == _selected) return;
        for (int i = 0; i < _pages.Count; i++)
        {
            if (_pages[i] != null) _pages[i].gameObject.SetActive(i == index);
            if (i < _buttons.Count && _buttons[i] != null) InnangardGui.Chosen(_buttons[i], i == index);
        }
        // Opens the new section with InnangardGui.OpenFor rather than _stone. If no stone is open,
        // the page is only switched.
        _selected = index; Frithstone stone = InnangardGui.OpenFor; if (stone != null) _sections[index].Opened(stone);
    }
}

internal sealed class ClanMembersSection : IPanelTab
{
    /// <summary>
    /// A snapshot of one listed player that combines roster rank with invitation, application,
    /// successor and war-participation flags.
    /// </summary>
    private sealed class Entry { internal long Id; internal string Name = string.Empty; internal ClanRoster.Rank Rank; internal bool Founder, Invitation, Successor, WarParticipant, Application; }
    /// <summary>
    /// One pooled line of the list. Show copies an Entry's state into these fields, and the button
    /// handlers read them later; _asker is the local player's id.
    /// </summary>
    private sealed class Row { internal RectTransform Root; private Text _name, _rank; private Button _change, _remove, _decline, _successorButton; private long _subject; private ClanRoster.Rank _held; private Frithstone _stone; private long _asker; private bool _founder, _mayManage, _mayChangeRank, _invitation, _application, _successor, _founderSubject, _warParticipant;
        internal static Row Make(RectTransform parent) { Row row = new Row(); RowWidget w = InnangardGui.Row(parent, string.Empty, 32.0f); row.Root = w.Root; row._name = w.Label; row._rank = w.Value(NameWidth, 16, TextAnchor.MiddleRight); row._change = w.Button("$inn_clan_add_member", ButtonWidth, row.Change); row._remove = w.Button("$inn_clan_remove", 100.0f, row.Remove); row._decline = w.Button("$inn_clan_decline", 95.0f, row.Decline); row._successorButton = w.Button("$inn_clan_nominate_successor", 125.0f, row.Succeed); return row; }
        private void Change()
        {
            // Does nothing unless Show has bound a stone and both ids are non-zero.
            if (_stone == null || _asker == 0L || _subject == 0L) return;
            // The Change button's meaning is decided in priority order. It approves an
            // application, accepts the player's own invitation, lets the player leave if they hold
            // a rank, and otherwise falls through to member management.
            if (_application) { _stone.RequestClanMembershipApplicationDecision(_asker, _subject, approve: true); return; } if (_invitation && _subject == _asker) { _stone.RequestClanInvitationAnswer(_asker, accepted: true, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : string.Empty); return; } if (_subject == _asker && _held != ClanRoster.Rank.None) { _stone.RequestLeaveClan(_asker); return; } if (!_mayManage) return;
            if (_held == ClanRoster.Rank.None) _stone.RequestClanInvite(_asker, _subject, _name.text);
            else {
                if (!_mayChangeRank) return;
                // A Jarl cycles the subject's rank Hirdman→Hersir→Bondi→Hirdman; any other rank
                // toggles between Hirdman and Bondi. For example, a Jarl acting on a Hersir
                // requests Bondi.
                ClanRoster.Rank desired = _stone.ClanRankOf(_asker) == ClanRoster.Rank.Jarl ? (_held == ClanRoster.Rank.Hirdman ? ClanRoster.Rank.Hersir : _held == ClanRoster.Rank.Hersir ? ClanRoster.Rank.Bondi : ClanRoster.Rank.Hirdman) : (_held == ClanRoster.Rank.Hirdman ? ClanRoster.Rank.Bondi : ClanRoster.Rank.Hirdman);
                _stone.RequestClanMember(_asker, _subject, desired, _name.text);
            }
        }
        private void Remove()
        {
            // On an application row this rejects the applicant. On any other row it requests rank
            // None, which is how both members and pending invitations are removed.
            if (_application && _stone != null && _asker != 0L && _subject != 0L) { _stone.RequestClanMembershipApplicationDecision(_asker, _subject, approve: false); return; }
            if (_mayManage && _stone != null && _asker != 0L && _subject != 0L) _stone.RequestClanMember(_asker, _subject, ClanRoster.Rank.None, _name.text);
        }
        /// <summary>
        /// Only acts on the player's own row. It refuses an invitation when one is pending;
        /// otherwise it flips the player's war participation.
        /// </summary>
        private void Decline() { if (_stone != null && _asker != 0L && _subject == _asker) { if (_invitation) _stone.RequestClanInvitationAnswer(_asker, accepted: false, string.Empty); else _stone.RequestClanWarParticipation(_asker, !_warParticipant); } }
        private void Succeed()
        {
            if (_stone == null || _asker == 0L || _subject == 0L) return;
            // A nominated successor accepting on their own row takes priority over founder
            // nomination.
            if (_successor && _subject == _asker) { _stone.RequestAcceptClanSuccession(_asker); return; }
            // The founder toggles nomination: a non-founder subject is nominated, or the
            // nomination is cleared with 0 if that subject is already successor.
            if (_founder && !_founderSubject) _stone.RequestNominateClanSuccessor(_asker, _successor ? 0L : _subject);
        }
        internal void Show(Entry entry, Frithstone stone, long asker, bool founder, bool mayManage)
        {
            // _mayManage needs the caller's mayManage flag and a non-founder subject. For a
            // non-member it also needs the asker's InviteMembers permission; for a member,
            // MayManageRank of the asker's rank over the subject's. _mayChangeRank adds the
            // AssignRoles permission.
            _subject = entry.Id; _held = entry.Rank; _stone = stone; _asker = asker; _founder = founder; _invitation = entry.Invitation; _successor = entry.Successor; _founderSubject = entry.Founder; _warParticipant = entry.WarParticipant; _application = entry.Application; ClanRoster.Rank payerRank = _stone.ClanRankOf(_asker); ClanRoster.Permission permissions = ClanRoster.PermissionsFor(payerRank); _mayManage = mayManage && !entry.Founder && (entry.Rank == ClanRoster.Rank.None ? (permissions & ClanRoster.Permission.InviteMembers) != ClanRoster.Permission.None : ClanRoster.MayManageRank(payerRank, entry.Rank)); _mayChangeRank = _mayManage && entry.Rank != ClanRoster.Rank.None && (permissions & ClanRoster.Permission.AssignRoles) != ClanRoster.Permission.None;
            // The id is shown as text when no name is known.
            _name.text = string.IsNullOrEmpty(entry.Name) ? entry.Id.ToString() : entry.Name;
            // Label precedence runs application, invitation, founder, no rank, then specific
            // ranks. A founder is labelled Jarl whatever rank is stored, and any other rank falls
            // to the Bondi label.
            _rank.text = Localization.instance.Localize(entry.Application ? "$inn_clan_application_label" : entry.Invitation ? "$inn_clan_invitation_pending" : entry.Founder ? "$inn_clan_rank_jarl" : entry.Rank == ClanRoster.Rank.None ? "$inn_clan_not_member" : entry.Rank == ClanRoster.Rank.Hirdman ? "$inn_clan_rank_hirdman" : entry.Rank == ClanRoster.Rank.Hersir ? "$inn_clan_rank_hersir" : "$inn_clan_rank_bondi");
            bool self = entry.Id == asker; string key = entry.Application ? "$inn_clan_application_invite" : (entry.Invitation && self) ? "$inn_clan_accept" : entry.Invitation ? "$inn_clan_invited" : entry.Rank == ClanRoster.Rank.None ? "$inn_clan_add_member" : self ? "$inn_clan_leave" : "$inn_clan_change_rank";
            InnangardGui.Say(_change, key); InnangardGui.Say(_remove, entry.Invitation ? "$inn_clan_cancel_invite" : "$inn_clan_remove");
            // Change is shown on application rows only to the founder. Elsewhere it is hidden on
            // the founder's row and on other players' invitations. Leaving is enabled on the
            // player's own row unless they are the founder.
            _change.gameObject.SetActive(entry.Application ? founder : (!entry.Founder && (!entry.Invitation || self))); InnangardGui.Usable(_change, entry.Application ? founder : (entry.Invitation ? self : entry.Rank == ClanRoster.Rank.None ? _mayManage : (self ? !entry.Founder : _mayChangeRank)));
            // Remove is hidden on the player's own row because leaving uses Change. The decline
            // button on the player's own row serves either to refuse an invitation or, for a
            // member, to opt in or out of war.
            _remove.gameObject.SetActive(entry.Application ? founder : (entry.Invitation ? (mayManage && !self) : (entry.Rank != ClanRoster.Rank.None && !entry.Founder && !self))); InnangardGui.Say(_remove, entry.Application ? "$inn_clan_application_decline" : entry.Invitation ? "$inn_clan_cancel_invite" : "$inn_clan_remove"); InnangardGui.Usable(_remove, entry.Application ? founder : (entry.Invitation ? (mayManage && !self) : (_mayManage && !self && entry.Rank != ClanRoster.Rank.None))); bool memberAnswer = self && !entry.Invitation && ClanRoster.IsMember(_stone.ClanDataZdo, asker); _decline.gameObject.SetActive(!entry.Application && ((entry.Invitation && self) || memberAnswer)); InnangardGui.Say(_decline, entry.Invitation ? "$inn_clan_decline" : _warParticipant ? "$inn_clan_war_opt_out" : "$inn_clan_war_opt_in"); InnangardGui.Usable(_decline, (entry.Invitation && self) || memberAnswer);
            // The successor button appears for the nominee on their own row, or for the founder on
            // any other ranked member's row.
            bool successorAnswer = entry.Successor && self; bool successorNomination = founder && !entry.Founder && entry.Rank != ClanRoster.Rank.None; _successorButton.gameObject.SetActive(!entry.Application && (successorAnswer || successorNomination)); InnangardGui.Say(_successorButton, successorAnswer ? "$inn_clan_accept_succession" : entry.Successor ? "$inn_clan_cancel_successor" : "$inn_clan_nominate_successor"); InnangardGui.Usable(_successorButton, successorAnswer || successorNomination);
        }
    }
    /// <summary>
    /// NameWidth and ButtonWidth size the row columns. _shown is reused across refreshes and holds
    /// entries in display order.
    /// </summary>
    private const float NameWidth = 210.0f, ButtonWidth = 140.0f; public string LabelKey => "$inn_clan_group_members"; public bool Available => true; private InputField _clanName; private GameObject _form; private Text _heading, _note, _audit, _empty; private Button _create, _apply; private RowPool<Row> _rows; private readonly List<Entry> _shown = new List<Entry>();
    public void Build(RectTransform body)
    {
        RectTransform content = InnangardGui.Stack(body, 6.0f, childExpands: true); _heading = InnangardGui.Note(content, string.Empty); _note = InnangardGui.Note(content, string.Empty); _audit = InnangardGui.Note(content, string.Empty); _apply = InnangardGui.Press(content, string.Empty, 190.0f, 30.0f, ApplyForMembership);
        // Builds the founding form, a row with a wide stretching input field and a Found button,
        // with the row label hidden. The rows pool lives inside a scroller so long lists scroll.
        RowWidget foundation = InnangardGui.Row(content, "$inn_clan_name_label", 36.0f); _form = foundation.Root.gameObject; foundation.Label.gameObject.SetActive(false); GameObject input = GUIManager.Instance.CreateInputField(foundation.Controls, new Vector2(0.0f,.5f), new Vector2(0.0f,.5f), Vector2.zero, InputField.ContentType.Standard, string.Empty, 24, 280.0f, 28.0f); LayoutElement inputLayout = input.GetComponent<LayoutElement>(); if (inputLayout == null) inputLayout = input.AddComponent<LayoutElement>(); inputLayout.minWidth = 320.0f; inputLayout.preferredWidth = 400.0f; inputLayout.flexibleWidth = 1.0f; _clanName = input.GetComponent<InputField>(); _create = foundation.Button("$inn_clan_found", 150.0f, Found); _empty = InnangardGui.Note(content, string.Empty); RectTransform list = InnangardGui.Stack(content, 0.0f, childExpands: true); LayoutElement listLayout = list.gameObject.AddComponent<LayoutElement>(); listLayout.flexibleWidth = 1.0f; listLayout.flexibleHeight = 1.0f; listLayout.minWidth = 0.0f; listLayout.preferredWidth = 0.0f; _rows = new RowPool<Row>(InnangardGui.Scroller(list, 4.0f), Row.Make, row => row.Root.gameObject);
    }
    public void Opened(Frithstone frithstone) { Refresh(frithstone); }
    public void Refresh(Frithstone frithstone)
    {
        // A null stone leaves whatever was last shown.
        if (frithstone == null) return;
        // With no clan yet, the stone owner counts as founder, so only that player sees the
        // founding form. mayManage holds for the founder or when the stone grants clan management.
        ZDO zdo = frithstone.ClanDataZdo; bool exists = ClanRoster.Exists(zdo); Player local = Player.m_localPlayer; long ownerId = local != null ? local.GetPlayerID() : 0L; long founderId = exists ? ClanRoster.FounderOf(zdo) : frithstone.OwnerId; bool founder = ownerId != 0L && ownerId == founderId; bool mayManage = founder || frithstone.CanManageClan(ownerId); bool open = ClanRoster.IsMember(zdo, ownerId); bool invited = ClanRoster.IsInvited(zdo, ownerId); bool applied = ClanRoster.HasApplication(zdo, ownerId);
        // The audit text is shown only to managers of an existing clan. The note key follows the
        // player's situation; for example, a non-manager outside this clan but in another clan
        // sees the already-member text.
        _audit.text = exists && mayManage ? AuditText(zdo) : string.Empty; _heading.text = exists ? string.Empty : Localization.instance.Localize("$inn_clan_not_founded"); _note.text = Localization.instance.Localize(exists ? (mayManage ? "$inn_clan_manage_desc" : (open || invited) ? "$inn_clan_member_desc" : ClanRoster.IsMemberOfAnyClan(ownerId) ? "$inn_clan_already_member_app" : applied ? "$inn_clan_application_pending" : "$inn_clan_apply_desc") : founder ? ClanRoster.IsMemberOfAnyClan(ownerId) ? "$inn_clan_already_member" : "$inn_clan_founder_desc" : "$inn_clan_not_founder");
        // Applying needs an existing clan that the player is neither in nor invited to, and no
        // other clan membership. An existing application turns the button into a withdrawal.
        _apply.gameObject.SetActive(exists && !open && !invited && !ClanRoster.IsMemberOfAnyClan(ownerId)); InnangardGui.Say(_apply, applied ? "$inn_clan_cancel_application" : "$inn_clan_apply"); InnangardGui.Usable(_apply, ownerId != 0L);
        _form.SetActive(!exists && founder && !ClanRoster.IsMemberOfAnyClan(ownerId));
        // With no clan, the list is emptied so stale rows disappear.
        if (exists) Gather(frithstone, zdo, mayManage); else _shown.Clear();
        _empty.text = Localization.instance.Localize(exists ? "$inn_clan_empty" : "$inn_clan_create_first"); _empty.gameObject.SetActive(exists && _shown.Count == 0);
        // Rows are bound by index, and pooled rows past the entry count are hidden.
        for (int i = 0; i < _shown.Count; i++) _rows.At(i).Show(_shown[i], frithstone, ownerId, founder, mayManage); _rows.HideFrom(_shown.Count);
    }
    private void ApplyForMembership()
    {
        // Toggles the request: an existing application is withdrawn, otherwise one is sent. A
        // centre message is shown before the request goes out.
        Frithstone stone = InnangardGui.OpenFor; Player local = Player.m_localPlayer; if (stone == null || local == null) return; bool withdrawing = ClanRoster.HasApplication(stone.ClanDataZdo, local.GetPlayerID()); if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize(withdrawing ? "$inn_clan_application_cancelling" : "$inn_clan_application_sending")); stone.RequestClanMembershipApplication(local.GetPlayerID(), !withdrawing, local.GetPlayerName());
    }
    /// <summary>
    /// The clan name is whatever text is in the input field when Found is pressed.
    /// </summary>
    private void Found()
    { Frithstone stone = InnangardGui.OpenFor; Player local = Player.m_localPlayer; if (stone != null && local != null) stone.RequestCreateClan(local.GetPlayerID(), _clanName.text); }
    private void Gather(Frithstone stone, ZDO zdo, bool mayManage)
    {
        // Entries come from online peers, roster members, the founder, invitations and
        // applications, in that order. Each later source adds only ids not already listed, so the
        // first source's data wins.
        _shown.Clear(); List<ClanRoster.Member> members = ClanRoster.Read(zdo); List<ClanRoster.Application> applications = ClanRoster.Applications(zdo);
        // Non-managers see only members among the online players, plus themselves if invited.
        // Applications count only for managers, and id 0 is skipped.
        if (ZNet.instance != null) foreach (ZNet.PlayerInfo peer in ZNet.instance.GetPlayerList()) { long id = PlayerIdOf(peer); ClanRoster.Member held = members.Find(item => item.PlayerId == id); bool invited = ClanRoster.IsInvited(zdo, id); bool applied = mayManage && applications.Exists(item => item.PlayerId == id); if (id == 0L || (!mayManage && held == null && !applied && !(id == Player.m_localPlayer?.GetPlayerID() && invited))) continue; _shown.Add(new Entry { Id = id, Name = peer.m_name, Rank = held?.Rank ?? ClanRoster.Rank.None, Founder = id == ClanRoster.FounderOf(zdo), Invitation = invited, WarParticipant = ClanRoster.IsWarParticipant(zdo, id), Application = applied }); }
        // Adds roster members who are offline.
        foreach (ClanRoster.Member member in members) if (_shown.Find(item => item.Id == member.PlayerId) == null) _shown.Add(new Entry { Id = member.PlayerId, Name = member.Name, Rank = member.Rank, Founder = member.PlayerId == ClanRoster.FounderOf(zdo), WarParticipant = ClanRoster.IsWarParticipant(zdo, member.PlayerId) });
        // Adds the founder with a placeholder name when the founder was not found among peers or
        // members.
        long clanFounder = ClanRoster.FounderOf(zdo); if (clanFounder != 0L && _shown.Find(item => item.Id == clanFounder) == null) _shown.Add(new Entry { Id = clanFounder, Name = Localization.instance.Localize("$inn_clan_founder"), Rank = ClanRoster.Rank.Jarl, Founder = true });
        // Managers see every invitation; other players see only their own.
        foreach (ClanRoster.Invitation invitation in ClanRoster.Invitations(zdo)) { if (!mayManage && invitation.PlayerId != Player.m_localPlayer?.GetPlayerID()) continue; if (_shown.Find(item => item.Id == invitation.PlayerId) == null) _shown.Add(new Entry { Id = invitation.PlayerId, Name = invitation.Name, Rank = ClanRoster.Rank.None, Invitation = true }); }
        foreach (ClanRoster.Application application in applications) if (mayManage && _shown.Find(item => item.Id == application.PlayerId) == null) _shown.Add(new Entry { Id = application.PlayerId, Name = application.Name, Rank = ClanRoster.Rank.None, Application = true });
        // Successor flags are set after all sources are in, so every entry is checked.
        long successor = ClanRoster.SuccessorOf(zdo); foreach (Entry entry in _shown) entry.Successor = entry.Id == successor;
        // The founder sorts first, then higher RankOrder, then name ignoring case. For example,
        // Hersir(3) comes before Bondi(2), Hirdman(1) and no rank(0).
        _shown.Sort((a, b) => a.Founder != b.Founder ? (a.Founder ? -1 : 1) : a.Rank != b.Rank ? RankOrder(b.Rank).CompareTo(RankOrder(a.Rank)) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Ranks Bondi above Hirdman for sorting: Jarl 4, Hersir 3, Bondi 2, Hirdman 1, anything else
    /// 0.
    /// </summary>
    private static int RankOrder(ClanRoster.Rank rank) { return rank == ClanRoster.Rank.Jarl ? 4 : rank == ClanRoster.Rank.Bondi ? 2 : rank == ClanRoster.Rank.Hersir ? 3 : rank == ClanRoster.Rank.Hirdman ? 1 : 0; }
    private static string AuditText(ZDO zdo)
    {
        // Resolves an id from the collected names, then falls back to the founder label or an
        // unknown-player label.
        string NameOf(long id, Dictionary<long, string> names, long founderId)
        {
            string resolved;
            if (names.TryGetValue(id, out resolved)) return resolved;
            return id == founderId ? Localization.instance.Localize("$inn_clan_founder") : Localization.instance.Localize("$inn_clan_unknown_player");
        }
        // Builds a key from the action with hyphens turned into underscores. If localizing it
        // leaves the key text in place, the raw action is title-cased instead; for example,
        // "rank-change" falls back to "Rank Change".
        string ActionOf(string value)
        {
            string key = "$inn_clan_audit_" + value.Replace('-', '_'); string localized = Localization.instance.Localize(key);
            return localized.Contains("inn_clan_audit_") ? System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Replace('-', ' ')) : localized;
        }
        List<ClanRoster.Event> events = ClanRoster.Events(zdo);
        if (events.Count == 0) return Localization.instance.Localize("$inn_clan_audit_empty");
        // Names are collected so that later sources overwrite earlier ones: roster names beat
        // invitation names, which beat peer names, which beat the local player's own name.
        Dictionary<long, string> names = new Dictionary<long, string>(); long founderId = ClanRoster.FounderOf(zdo);
        Player local = Player.m_localPlayer; if (local != null) names[local.GetPlayerID()] = local.GetPlayerName();
        if (ZNet.instance != null) foreach (ZNet.PlayerInfo peer in ZNet.instance.GetPlayerList()) { long id = PlayerIdOf(peer); if (id != 0L && !string.IsNullOrEmpty(peer.m_name)) names[id] = peer.m_name; }
        foreach (ClanRoster.Invitation invitation in ClanRoster.Invitations(zdo)) if (invitation.Name.Length > 0) names[invitation.PlayerId] = invitation.Name;
        foreach (ClanRoster.Member member in ClanRoster.Read(zdo)) if (member.Name.Length > 0) names[member.PlayerId] = member.Name;
        List<string> lines = new List<string>();
        // Only the first five events are shown. The localized line format takes actor, subject and
        // action as arguments 0, 1 and 2, and any detail is appended after a dash.
        for (int i = 0; i < events.Count && i < 5; i++) { ClanRoster.Event entry = events[i]; string detail = entry.Detail.Length > 0 ? " — " + entry.Detail : string.Empty; string performed = ActionOf(entry.Action); lines.Add(string.Format(Localization.instance.Localize("$inn_clan_audit_line"), NameOf(entry.ActorId, names, founderId), NameOf(entry.SubjectId, names, founderId), performed) + detail); }
        return Localization.instance.Localize("$inn_clan_audit_heading") + "\n" + string.Join("\n", lines.ToArray());
    }
    private static long PlayerIdOf(ZNet.PlayerInfo peer)
    {
        // The local player's own peer entry is resolved directly; other players use the player id
        // stored on their character ZDO, or 0 if that ZDO cannot be found.
        Player local = Player.m_localPlayer; if (local != null && local.GetZDOID() == peer.m_characterID) return local.GetPlayerID();
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null; return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
    }
}
