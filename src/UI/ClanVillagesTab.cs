using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    // The clan page of one village's manager: asking to join a clan, cancelling that request, approving villages that
    // ask to join this clan, and leaving the clan a village is linked to.
    internal sealed class ClanVillagesTab : IPanelTab
    {
        private Text _heading;
        private Text _note;
        private Text _empty;
        private Button _unlink;
        private RowPool<Row> _rows;

        // What each row is.
        //   0 a clan this settlement may ask to join
        //   6 a clan this player founded, joined the same way
        //   1 this settlement's own pending request (cancel)
        //   2 a settlement asking to join this clan (approve)
        //   3 a settlement already in this clan, shown for information
        //   5 another of this player's settlements with no clan, to be linked here
        private sealed class Entry
        {
            internal int Kind;
            internal string Name = string.Empty;
            internal string Detail = string.Empty;
            internal string ClanId = string.Empty;
            internal string SettlementCode = string.Empty;
            internal ZDOID SettlementId;
            internal bool Usable;
            internal bool NoButton;
        }

        // The rows on show.
        private readonly List<Entry> _shown = new List<Entry>();

        // Name of the clan this village is linked to, named in the Leave confirm.
        private string _linkedClanName = string.Empty;

        public string LabelKey { get { return "$inn_clan_group_villages"; } }
        public bool Available { get { return true; } }

        public void Build(RectTransform body)
        {
            var stack = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);
            _heading = InnangardGui.Title(stack, string.Empty);
            _note = InnangardGui.Note(stack, string.Empty);
            _unlink = InnangardGui.Press(stack, Localization.instance.Localize("$inn_clan_villages_leave"), 190f, 30f, Unlink);
            _empty = InnangardGui.Note(stack, string.Empty);

            // The rows fill what is left and scroll.
            var rows = InnangardGui.Stack(stack, 0f, false, TextAnchor.UpperLeft, true);
            var fits = rows.gameObject.AddComponent<LayoutElement>();
            fits.flexibleWidth = 1f;
            fits.flexibleHeight = 1f;
            fits.minWidth = 0f;
            fits.preferredWidth = 0f;
            _rows = new RowPool<Row>(InnangardGui.Scroller(rows, 4f), Row.Make, row => row.Root.gameObject);
        }

        public void Opened(Frithstone frithstone) { Refresh(frithstone); }

        public void Refresh(Frithstone stone)
        {
            // Without a valid network object there is nothing to read, so the page keeps whatever
            // it showed last.
            if (stone == null || stone.Net == null || !stone.Net.IsValid()) { return; }
            ZDO mine = stone.Net.GetZDO();

            Trade.SettlementCode.Of(mine);

            string settlementCode = ClanRoster.SettlementClanIdOf(mine);
            string selfClan = ClanRoster.IdOf(mine);

            // The clan this village belongs to: the one it is linked to if any, else its own.
            string caller = settlementCode.Length > 0 ? settlementCode : selfClan;
            ZDO root = stone.ClanDataZdo;
            Player local = Player.m_localPlayer;
            // With no local player this is 0, and 0 never counts as owner here, nor as founder on
            // the clan list.
            long me = local != null ? local.GetPlayerID() : 0L;
            bool owner = me != 0L && stone.OwnerId == me;

            // True only when this village's own clan exists and it is not linked elsewhere, since
            // caller equals selfClan only when settlementCode is empty or already names selfClan.
            bool ours = ClanRoster.Exists(mine) && selfClan == caller;
            // Linked to a clan that is not this village's own.
            bool someone = settlementCode.Length > 0 && !ours;
            // Manager and founder rights both need the clan data object to exist; without it both
            // stay false.
            bool mineStands = root != null && ClanRoster.Exists(root);

            bool manager = mineStands && stone.CanManageClan(me);
            bool founder = mineStands && me == ClanRoster.FounderOf(root);

            // emptyKey stays null in states where an empty list needs no note.
            bool unlinkShown = false;
            string emptyKey = null;
            _shown.Clear();

            if (someone)
            {
                // Linked to another settlement's clan; its owner may leave unless they founded that clan.
                _heading.text = Localization.instance.Localize("$inn_clan_villages_linked_heading");
                _linkedClanName = ClanRoster.NameOf(root);
                string text = string.Format(Localization.instance.Localize("$inn_clan_villages_linked_desc"), _linkedClanName);
                unlinkShown = owner && !founder;
                if (unlinkShown) { text += " " + Localization.instance.Localize("$inn_clan_villages_leave_desc"); }
                _note.text = text;
            }
            else if (ours)
            {
                // This village holds the clan: list its members and the villages asking to join.
                _heading.text = string.Empty;
                emptyKey = "$inn_clan_villages_none";
                _note.text = Localization.instance.Localize(
                    manager ? "$inn_clan_villages_root_manager" : "$inn_clan_villages_root_member");

                foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                {
                    // The open settlement never lists itself.
                    if (record.Id == stone.PersistentId) { continue; }

                    // These two checks are independent, so one record may give both a member row
                    // and a request row.
                    if (record.ClanId == selfClan)
                    {
                        _shown.Add(new Entry { Kind = 3, Name = record.Name, Detail = record.Where(stone.transform.position) });
                    }

                    if (record.JoinRequestClanId == selfClan)
                    {
                        // Needs the founder, and a full settlement code to approve.
                        _shown.Add(new Entry
                        {
                            Kind = 2,
                            Name = record.Name,
                            Detail = founder ? record.Where(stone.transform.position) : Localization.instance.Localize("$inn_clan_villages_waiting_jarl"),
                            ClanId = selfClan,
                            SettlementCode = record.SettlementCode,
                            Usable = founder && record.SettlementCode.Length == 12,
                            NoButton = !founder
                        });
                    }
                }

                // The founder's other settlements with no clan yet, offered to be linked here.
                if (founder)
                {
                    foreach (FrithstoneRegistry.Record sibling in FrithstoneRegistry.All())
                    {
                        // Only the founder's own settlements, never this one.
                        if (sibling.Id == stone.PersistentId || sibling.OwnerId != me) { continue; }
                        if (sibling.ClanId.Length > 0 || sibling.ClanRecordId.Length > 0) { continue; }
                        if (sibling.JoinRequestClanId == selfClan) { continue; } // already listed above, as Kind 2

                        // Usable only once the settlement is loaded and owned by some peer, so the request has somewhere to go.
                        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(sibling.Id) : null;
                        bool loaded = zdo != null && zdo.IsValid() && zdo.GetOwner() != 0L;
                        _shown.Add(new Entry
                        {
                            Kind = 5,
                            Name = sibling.Name,
                            ClanId = selfClan,
                            SettlementId = sibling.Id,
                            Detail = loaded ? sibling.Where(stone.transform.position) : Localization.instance.Localize("$inn_clan_villages_go_there"),
                            Usable = loaded
                        });
                    }
                }
            }
            else if (settlementCode.Length == 0 && ClanRoster.JoinRequestOf(mine).Length > 0)
            {
                // Reached only while the village is unlinked and has a join request open.
                _heading.text = Localization.instance.Localize("$inn_clan_villages_request_pending");
                // ClanRoot may find no record, and the clan name then shows blank.
                var relation = FrithstoneRegistry.ClanRoot(ClanRoster.JoinRequestOf(mine));
                _note.text = string.Format(Localization.instance.Localize("$inn_clan_villages_request_desc"), relation != null ? relation.ClanName : string.Empty);

                // Only the owner may cancel the pending request.
                if (owner)
                {
                    _shown.Add(new Entry { Kind = 1, Name = Localization.instance.Localize("$inn_clan_villages_cancel"), Detail = Localization.instance.Localize("$inn_clan_villages_cancel_desc"), Usable = true });
                }
            }
            else if (settlementCode.Length == 0)
            {
                _heading.text = Localization.instance.Localize("$inn_clan_villages_join_heading");
                _note.text = Localization.instance.Localize(owner ? "$inn_clan_villages_join_desc" : "$inn_clan_villages_owner_only");
                // A non-owner gets the owner-only note and no empty-list note.
                if (owner) { emptyKey = "$inn_clan_villages_no_options"; }

                if (owner)
                {
                    foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                    {
                        // Only records that hold a clan, with a 32-character record id that is
                        // also their own clan id, are offered; this village's own clan is skipped.
                        if (record.ClanRecordId.Length != 32) { continue; }
                        if (record.ClanId != record.ClanRecordId) { continue; }
                        if (record.ClanId == selfClan) { continue; }

                        // Without the settlement loaded, its owner stands in for the founder.
                        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(record.Id) : null;
                        long founderOf = zdo != null ? ClanRoster.FounderOf(zdo) : record.OwnerId;
                        // With me at 0, no clan counts as the player's own.
                        bool mineRoot = me != 0L && founderOf == me;
                        _shown.Add(new Entry
                        {
                            Kind = mineRoot ? 6 : 0,
                            Name = record.ClanName,
                            Detail = mineRoot ? Localization.instance.Localize("$inn_clan_villages_yours") : Localization.instance.Localize("$inn_clan_villages_needs_jarl"),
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

            // The heading hides when a branch left it blank, as the clan-holding branch does.
            _heading.gameObject.SetActive(_heading.text.Length > 0);
            _unlink.gameObject.SetActive(unlinkShown);

            // An empty list gets a note only where the branch set emptyKey.
            bool none = _shown.Count == 0 && emptyKey != null;
            _empty.text = none ? Localization.instance.Localize(emptyKey) : string.Empty;
            _empty.gameObject.SetActive(none);

            // Each entry takes the pooled row at its index; HideFrom deals with rows left over
            // from a longer earlier list.
            for (int i = 0; i < _shown.Count; i++) { _rows.At(i).Show(_shown[i], stone, me); }
            _rows.HideFrom(_shown.Count);
        }

        private void Unlink()
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;

            // Ownership is checked again at click time against the stone open now, not the one the
            // page was last refreshed for.
            if (stone == null || player == null || stone.OwnerId != player.GetPlayerID()) { return; }

            // Taken before the confirm, so the delegate acts for the player who pressed the
            // button.
            long actor = player.GetPlayerID();

            // The clan name comes from the last Refresh on the linked branch.
            InnangardGui.Confirm(string.Format(Localization.instance.Localize("$inn_clan_villages_leave_ask"), _linkedClanName), "$inn_clan_villages_leave", delegate { stone.RequestUnlinkClan(actor); });
        }

        // One row: request a join, cancel a pending request, approve a request, or link one of your own settlements.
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
                var row = new Row();
                var widget = InnangardGui.Row(parent, string.Empty, 34f);
                row.Root = widget.Root;
                row._name = widget.Label;
                row._detail = widget.Value(360f, 16, TextAnchor.MiddleRight);
                // The label given here is replaced in Show for each entry.
                row._action = widget.Button("$inn_clan_villages_request", 190f, row.Act);
                return row;
            }

            internal void Show(Entry entry, Frithstone stone, long actor)
            {
                _entry = entry;
                _stone = stone;
                _actor = actor;
                // Blank or whitespace names read as unnamed.
                _name.text = string.IsNullOrWhiteSpace(entry.Name) ? Localization.instance.Localize("$inn_clan_villages_unnamed") : entry.Name;
                _detail.text = entry.Detail;

                // Only the kinds that act get a button.
                bool buttoned = !entry.NoButton && (entry.Kind == 0 || entry.Kind == 1 || entry.Kind == 2 || entry.Kind == 5 || entry.Kind == 6);
                _action.gameObject.SetActive(buttoned);

                // Kinds 5 and 6 both take the link-own label, although 6 acts as a plain join
                // request.
                string label = entry.Kind == 0 ? "$inn_clan_villages_request" : entry.Kind == 1 ? "$inn_clan_villages_cancel" : entry.Kind == 2 ? "$inn_clan_villages_approve" : "$inn_clan_villages_link_own";

                InnangardGui.Say(_action, label);
                InnangardGui.Usable(_action, entry.Usable);
            }

            private void Act()
            {
                // Act checks Usable again, so an entry marked unusable does nothing even if its
                // button is pressed.
                if (_entry == null || !_entry.Usable || _stone == null || _actor == 0L) { return; }

                switch (_entry.Kind)
                {
                    case 0:
                    case 6: _stone.RequestJoinClan(_actor, _entry.ClanId); break;
                    case 1: _stone.RequestCancelClanJoin(_actor); break;
                    case 2: _stone.RequestApproveClanJoin(_actor, _entry.SettlementCode, _entry.ClanId); break;
                    case 5:
                        // The request goes to the peer that owns the other settlement, which makes the change there.
                        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(_entry.SettlementId) : null;
                        // Looked up again at click time: if the settlement has unloaded or lost
                        // its owner since the refresh, the click sends nothing and shows nothing.
                        if (zdo != null && zdo.GetOwner() != 0L && ZRoutedRpc.instance != null)
                        {
                            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), _entry.SettlementId, "inn_ClanJoinRequest", _actor, _entry.ClanId);
                            InnangardGui.Notice("$inn_clan_villages_link_sent", false);
                        }
                        break;
                }
            }
        }
    }
}
