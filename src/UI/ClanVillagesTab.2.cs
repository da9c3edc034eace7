/*
 * Shows which villages share a clan with this frithstone and offers the clan actions open to the
 * local player. Refresh reads the stone's ZDO through ClanRoster and picks one situation in a
 * fixed order: linked to another clan's root, root of its own clan, waiting on a join request, or
 * free to join. It then fills _shown with Entry records for that situation. Each entry goes to a
 * pooled Row, which keeps the entry, stone and player id so its button can later send the matching
 * request through the Frithstone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI;

internal sealed class ClanVillagesTab : IPanelTab
{
    /// <summary>
    /// Rebuilt on every Refresh; entry i is shown on pooled row i, so the order of this list is the
    /// order on screen.
    /// </summary>
    private readonly List<Entry> _shown = new();
    private Text _heading;
    private Text _note;
    private Text _empty;
    private RowPool<Row> _rows;

    public string LabelKey => "$inn_clan_villages_tab";
    public bool Available => true;

    public void Build(RectTransform body)
    {
        var content = InnangardGui.Stack(body, 6f, scroll: false);
        _heading = InnangardGui.Note(content, string.Empty);
        _note = InnangardGui.Note(content, string.Empty);
        _empty = InnangardGui.Note(content, string.Empty);
        var listArea = InnangardGui.Stack(content, 0f, scroll: false);
        // Zero minimum and preferred width, with flexible width and height, let the list area take
        // whatever space the notes above leave instead of sizing itself to its rows.
        var listLayout = listArea.gameObject.AddComponent<LayoutElement>();
        listLayout.flexibleWidth = 1f;
        listLayout.flexibleHeight = 1f;
        listLayout.minWidth = 0f;
        listLayout.preferredWidth = 0f;
        // Rows are made by Row.Make inside a scroller with 4-unit spacing; the second delegate
        // hands the pool the object it shows or hides for each row.
        _rows = new RowPool<Row>(
            InnangardGui.Scroller(listArea, 4f),
            Row.Make, row => row.Root.gameObject);
    }

    public void Opened(Frithstone frithstone)
    {
        Refresh(frithstone);
    }

    public void Refresh(Frithstone stone)
    {
        // Without a valid network view there is no ZDO to read, so the tab keeps whatever it
        // showed last.
        if (stone == null || stone.Net == null || !stone.Net.IsValid())
        {
            return;
        }
        var zdo = stone.Net.GetZDO();
        Innangard.Trade.SettlementCode.Of(zdo);
        var linkedIdRaw = ClanRoster.SettlementClanIdOf(zdo);
        var selfClanId = ClanRoster.IdOf(zdo);
        // An empty stored link means the stone answers to its own clan id: a raw "" with own id X
        // gives linkedId X, while a raw link Y is kept as Y.
        var linkedId = linkedIdRaw.Length > 0 ? linkedIdRaw : selfClanId;
        var clan = stone.ClanDataZdo;
        var localPlayer = Player.m_localPlayer;
        // 0 stands for no local player; it fails actorOwns and the founder check, and Row.Act
        // sends nothing with it.
        long actorId = localPlayer != null ? localPlayer.GetPlayerID() : 0L;
        bool actorOwns = actorId != 0L && stone.OwnerId == actorId;
        // True when this stone has its own clan record and either stores no link or links to that
        // same record.
        bool rootSelf = ClanRoster.Exists(zdo) && selfClanId == linkedId;
        // Any stored link that fails rootSelf, meaning the stone is attached to a clan other than
        // its own.
        bool extensionLinked = linkedIdRaw.Length > 0 && !rootSelf;
        bool clanExists = clan != null && ClanRoster.Exists(clan);
        // Manager and founder rights only count when the stone's clan data object exists.
        bool manager = clanExists && stone.CanManageClan(actorId);
        bool founderActor = clanExists && actorId == ClanRoster.FounderOf(clan);
        _shown.Clear();

        // The branches are tested in this order, so a linked stone never reaches the root or join
        // cases, and the request and join cases only apply when no link is stored.
        if (extensionLinked)
        {
            _heading.text = Localization.instance.Localize("$inn_clan_villages_linked_heading");
            string name = ClanRoster.NameOf(clan);
            _note.text = string.Format(
                Localization.instance.Localize("$inn_clan_villages_linked_desc"),
                name);
            // Only the stone's owner is offered the leave action; anyone else sees the heading and
            // note over an empty list.
            if (actorOwns)
            {
                _shown.Add(new Entry
                {
                    Kind = EntryKind.ExtensionUnlink,
                    Name = Localization.instance.Localize("$inn_clan_villages_leave"),
                    Detail = Localization.instance.Localize("$inn_clan_villages_leave_desc"),
                    Usable = true
                });
            }
        }
        else if (rootSelf)
        {
            _heading.text = Localization.instance.Localize("$inn_clan_villages_heading");
            _note.text = Localization.instance.Localize(manager
                ? "$inn_clan_villages_root_manager"
                : "$inn_clan_villages_root_member");
            // Walks every registered frithstone except this one; a single record may add both a
            // member row and a join-request row if it passes both tests.
            foreach (var record in FrithstoneRegistry.All())
            {
                if (record.Id == stone.PersistentId)
                {
                    continue;
                }
                if (record.ClanId == linkedId)
                {
                    _shown.Add(new Entry
                    {
                        Kind = EntryKind.Platform,
                        Name = record.Name,
                        Detail = record.Where(stone.transform.position)
                    });
                }
                if (record.JoinRequestClanId == linkedId)
                {
                    // Approval needs the founder and a settlement code of exactly 12 characters;
                    // otherwise the request is still listed but its row is marked not usable.
                    bool canDecide = founderActor && record.SettlementCode.Length == 12;
                    _shown.Add(new Entry
                    {
                        Kind = EntryKind.RequestedPlatform,
                        Name = record.Name,
                        Detail = record.Where(stone.transform.position),
                        ClanId = linkedId,
                        SettlementCode = record.SettlementCode,
                        Usable = canDecide
                    });
                }
            }
        }
        else if (linkedIdRaw.Length == 0 && ClanRoster.JoinRequestOf(zdo).Length > 0)
        {
            _heading.text = Localization.instance.Localize("$inn_clan_villages_request_pending");
            // The target name comes from the registry's root record for the requested clan and is
            // blank when no such record is found.
            var target = FrithstoneRegistry.ClanRoot(ClanRoster.JoinRequestOf(zdo));
            string targetName = target != null ? target.ClanName : string.Empty;
            _note.text = string.Format(
                Localization.instance.Localize("$inn_clan_villages_request_desc"),
                targetName);
            if (actorOwns)
            {
                _shown.Add(new Entry
                {
                    Kind = EntryKind.CancelLocal,
                    Name = Localization.instance.Localize("$inn_clan_villages_cancel"),
                    Detail = Localization.instance.Localize("$inn_clan_villages_cancel_desc"),
                    Usable = true
                });
            }
        }
        else if (linkedIdRaw.Length == 0)
        {
            _heading.text = Localization.instance.Localize("$inn_clan_villages_join_heading");
            _note.text = Localization.instance.Localize(actorOwns
                ? "$inn_clan_villages_join_desc"
                : "$inn_clan_villages_owner_only");
            // Non-owners get only the owner-only note; the candidate list is built just for the
            // owner.
            if (actorOwns)
            {
                foreach (var record in FrithstoneRegistry.All())
                {
                    // Offers only records that are their own clan's root (ClanId equal to
                    // ClanRecordId) with a 32-character record id, and skips the stone's own clan.
                    if (record.ClanRecordId.Length != 32 ||
                        record.ClanId != record.ClanRecordId ||
                        record.ClanRecordId == selfClanId)
                    {
                        continue;
                    }
                    // The detail line formats the root's OwnerId into the offer text.
                    _shown.Add(new Entry
                    {
                        Kind = EntryKind.RootRequest,
                        Name = record.ClanName,
                        Detail = string.Format(
                            Localization.instance.Localize("$inn_clan_villages_offer"),
                            record.OwnerId),
                        ClanId = record.ClanRecordId,
                        Usable = true
                    });
                }
            }
        }
        else
        {
            _heading.text = Localization.instance.Localize("$inn_clan_villages_unavailable");
            _note.text = Localization.instance.Localize("$inn_clan_villages_unavailable_desc");
        }

        // With no entries, a root stone says there are no other villages and any other stone says
        // there are no options; with entries the note is blanked and hidden.
        _empty.text = Localization.instance.Localize(_shown.Count == 0
            ? (rootSelf ? "$inn_clan_villages_none" : "$inn_clan_villages_no_options")
            : string.Empty);
        _empty.gameObject.SetActive(_shown.Count == 0);
        // Rows are fetched from the pool by index and refilled; HideFrom then hides rows left over
        // from a longer earlier list.
        for (int i = 0; i < _shown.Count; i++)
        {
            _rows.At(i).Show(_shown[i], stone, actorId);
        }
        _rows.HideFrom(_shown.Count);
    }

    private enum EntryKind
    {
        RootRequest,
        CancelLocal,
        RequestedPlatform,
        Platform,
        ExtensionUnlink
    }

    /// <summary>
    /// One line of the list; Usable defaults to false, so member rows and any entry not set
    /// otherwise cannot act.
    /// </summary>
    private sealed class Entry
    {
        internal EntryKind Kind;
        internal string Name = string.Empty;
        internal string Detail = string.Empty;
        internal string ClanId = string.Empty;
        internal string SettlementCode = string.Empty;
        internal bool Usable;
    }

    /// <summary>
    /// Keeps the last entry, stone and actor passed to Show, so the button handler bound once in
    /// Make always acts on the row's current contents.
    /// </summary>
    private sealed class Row
    {
        internal RectTransform Root;
        private Text _name;
        private Text _detail;
        private Button _action;
        private Entry _entry;
        private Frithstone _stone;
        private long _actor;

        internal static Row Make(RectTransform parent)
        {
            var widget = InnangardGui.Row(parent, string.Empty, 34f);
            var row = new Row
            {
                Root = widget.Root,
                _name = widget.Label,
                _detail = widget.Value(360f, 16, TextAnchor.MiddleRight)
            };
            // The join caption is only a starting label; Show replaces it for every entry.
            row._action = widget.Button("$inn_clan_villages_join", 190f, row.Act);
            return row;
        }

        internal void Show(Entry entry, Frithstone stone, long actor)
        {
            _entry = entry;
            _stone = stone;
            _actor = actor;
            _name.text = string.IsNullOrWhiteSpace(entry.Name)
                ? Localization.instance.Localize("$inn_clan_villages_unnamed")
                : entry.Name;
            _detail.text = entry.Detail;
            // Every kind except Platform shows a button.
            var hasAction = entry.Kind == EntryKind.RootRequest || entry.Kind == EntryKind.CancelLocal ||
                            entry.Kind == EntryKind.RequestedPlatform || entry.Kind == EntryKind.ExtensionUnlink;
            _action.gameObject.SetActive(hasAction);
            // ExtensionUnlink and Platform both fall through to the leave caption; a Platform row
            // never shows it because its button is hidden.
            var key = entry.Kind == EntryKind.RootRequest
                ? "$inn_clan_villages_request"
                : entry.Kind == EntryKind.CancelLocal
                    ? "$inn_clan_villages_cancel"
                    : entry.Kind == EntryKind.RequestedPlatform
                        ? "$inn_clan_villages_approve"
                        : "$inn_clan_villages_leave";
            InnangardGui.Say(_action, key);
            InnangardGui.Usable(_action, entry.Usable);
        }

        private void Act()
        {
            // Nothing is sent for an unfilled row, an unusable entry, a missing stone or no local
            // player. Act does not call Refresh itself.
            if (_entry == null || !_entry.Usable || _stone == null || _actor == 0L)
            {
                return;
            }
            // Each kind forwards to one request on the stone; Platform has no case and does
            // nothing.
            switch (_entry.Kind)
            {
                case EntryKind.RootRequest:
                    _stone.RequestJoinClan(_actor, _entry.ClanId);
                    break;
                case EntryKind.CancelLocal:
                    _stone.RequestCancelClanJoin(_actor);
                    break;
                case EntryKind.RequestedPlatform:
                    _stone.RequestApproveClanJoin(_actor, _entry.SettlementCode, _entry.ClanId);
                    break;
                case EntryKind.ExtensionUnlink:
                    _stone.RequestUnlinkClan(_actor);
                    break;
            }
        }
    }
}
