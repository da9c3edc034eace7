/*
 * Shows each other clan in the Frithstone registry with its relationship to the open stone's clan,
 * and gives the founder buttons to propose, accept, decline or end alliances and wars, share trade
 * with allies, and start or end raids. Refresh reads the relationship record from both clans' root
 * ZDOs, picks a Kind for each other clan and builds one Entry from it. Row.Show turns that Kind
 * into labels and button states, and Act, OfferWar and Decline turn it into requests on the stone.
 * The static ChosenRaidTarget map remembers the raid target picked with the cycle button across
 * refreshes, keyed by target clan id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    internal sealed class ClanDiplomacyTab : IPanelTab
    {
        private Text _heading; private Text _note; private Text _empty;
        private RowPool<Row> _rows;
        private readonly List<Entry> _shown = new List<Entry>();
        /// <summary>
        /// Static, so a picked target survives every Refresh and any rebuild of this tab; it is
        /// read only when no raid is active.
        /// </summary>
        private static readonly Dictionary<string, string> ChosenRaidTarget = new Dictionary<string, string>();
        public string LabelKey { get { return "$inn_clan_diplomacy_tab"; } }
        public bool Available { get { return true; } }
        public void Build(RectTransform body)
        {
            RectTransform stack = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);
            _heading = InnangardGui.Note(stack, string.Empty); _note = InnangardGui.Note(stack, string.Empty); _empty = InnangardGui.Note(stack, string.Empty);
            RectTransform clip = InnangardGui.Stack(stack, 0f, false, TextAnchor.UpperLeft, true);
            LayoutElement element = clip.gameObject.AddComponent<LayoutElement>();
            element.flexibleWidth = 1f; element.flexibleHeight = 1f; element.minWidth = 0f; element.preferredWidth = 0f;
            _rows = new RowPool<Row>(InnangardGui.Scroller(clip, 4f), Row.Make, row => row.Root.gameObject);
        }
        public void Opened(Frithstone frithstone) { Refresh(frithstone); }
        public void Refresh(Frithstone stone)
        {
            if (stone == null) return;
            ZDO zdo = stone.ClanDataZdo;
            // Without clan data, only the unavailable heading is shown and all rows are hidden.
            if (!ClanRoster.Exists(zdo)) { _heading.text = Localization.instance.Localize("$inn_clan_diplomacy_unavailable"); _note.text = string.Empty; _empty.text = string.Empty; _rows.HideFrom(0); return; }
            string own = ClanRoster.IdOf(zdo); ZDOID rootId = stone.ClanRootId; Player player = Player.m_localPlayer; long actor = player != null ? player.GetPlayerID() : 0L;
            // Only the founder gets usable buttons. Ceasefire rows stay unusable even for the
            // founder, because their CanAct is left false.
            bool founder = actor != 0L && actor == ClanRoster.FounderOf(zdo);
            _heading.text = Localization.instance.Localize("$inn_clan_diplomacy_heading");
            // Besides the description, the note shows whether server PvP is on, the raid hours,
            // and whether the raid window is open now; these also gate the war and raid buttons.
            _note.text = Localization.instance.Localize("$inn_clan_diplomacy_desc") + "\n" +
                Localization.instance.Localize(ClanNetwork.ServerPvpEnabled ? "$inn_clan_pvp_server_enabled" : "$inn_clan_pvp_server_disabled") + "\n" +
                Localization.instance.Localize("$inn_clan_raid_hours_label") + ": " + ClanNetwork.RaidHoursSummary + " · " + Localization.instance.Localize(ClanNetwork.RaidWindowOpen ? "$inn_clan_raid_window_now_open" : "$inn_clan_raid_window_now_closed");
            _shown.Clear();
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                // Skips this clan's own root, clan ids that are not 32 characters long, and
                // records whose clan record id differs from their clan id.
                if (record.Id == rootId || record.ClanRecordId.Length != 32 || record.ClanRecordId != record.ClanId) continue;
                ZDO rootZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(record.Id) : null;
                // The other root must still be a live ZDO that carries the same clan; otherwise
                // the record is ignored.
                if (rootZdo == null || !rootZdo.IsValid() || !ClanRoster.Exists(rootZdo) || ClanRoster.IdOf(rootZdo) != record.ClanRecordId) continue;
                // out_ is this clan's record about the other clan, and in_ is the other clan's
                // record about this one.
                ClanRoster.Relationship out_ = ClanRoster.RelationshipOf(zdo, record.ClanRecordId);
                ClanRoster.Relationship in_ = ClanRoster.RelationshipOf(rootZdo, own);
                // The if-chain sets the priority, and the first match wins: a mutual alliance
                // proposal, this side's proposal, this side's alliance record, the other side's
                // proposal or alliance record, the same steps for war, state 4 on either record,
                // state 5 on either record, and neutral as the fallback.
                Entry row = null;
                // A pending offer counts only on a record not flagged Incoming, so each side's own
                // record decides whether that side is proposing.
                bool outgoing = out_ != null && out_.State == 1 && !out_.Incoming;
                bool incoming = in_ != null && in_.State == 1 && !in_.Incoming;
                bool warOutgoing = out_ != null && out_.State == 3 && !out_.Incoming;
                bool warIncoming = in_ != null && in_.State == 3 && !in_.Incoming;
                // When both clans have proposed an alliance to each other, ordinal id order
                // settles it: the side whose own id sorts higher sees an incoming offer to accept,
                // and the other side keeps its outgoing one. For example, with own id "B…" against
                // "A…", the comparison is greater, so this side gets Kind 2 and clan "A…" gets
                // Kind 1. Incoming kinds store this clan's id and the other clan's root, because
                // the answer is made on the proposer's record.
                if (outgoing && incoming && string.CompareOrdinal(own, record.ClanRecordId) > 0)
                    row = new Entry { Kind = 2, OtherClanId = own, SourceRootId = record.Id, Detail = "$inn_clan_diplomacy_incoming", CanAct = founder };
                else if (outgoing) row = new Entry { Kind = 1, OtherClanId = record.ClanRecordId, SourceRootId = rootId, Detail = "$inn_clan_diplomacy_outgoing", CanAct = founder };
                else if (out_ != null && out_.State == 2) row = new Entry { Kind = 3, OtherClanId = record.ClanRecordId, SourceRootId = rootId, Detail = "$inn_clan_diplomacy_allied", CanAct = founder };
                else if (incoming) row = new Entry { Kind = 2, OtherClanId = own, SourceRootId = record.Id, Detail = "$inn_clan_diplomacy_incoming", CanAct = founder };
                else if (in_ != null && in_.State == 2) row = new Entry { Kind = 3, OtherClanId = own, SourceRootId = record.Id, Detail = "$inn_clan_diplomacy_allied", CanAct = founder };
                else if (warOutgoing && warIncoming && string.CompareOrdinal(own, record.ClanRecordId) > 0) row = new Entry { Kind = 6, OtherClanId = own, SourceRootId = record.Id, Detail = "$inn_clan_war_incoming", CanAct = founder };
                else if (warOutgoing) row = new Entry { Kind = 5, OtherClanId = record.ClanRecordId, SourceRootId = rootId, Detail = "$inn_clan_war_outgoing", CanAct = founder };
                else if (warIncoming) row = new Entry { Kind = 6, OtherClanId = own, SourceRootId = record.Id, Detail = "$inn_clan_war_incoming", CanAct = founder };
                else if (out_ != null && out_.State == 4) row = new Entry { Kind = 4, OtherClanId = record.ClanRecordId, SourceRootId = rootId, Detail = "$inn_clan_at_war", CanAct = founder };
                else if (in_ != null && in_.State == 4) row = new Entry { Kind = 4, OtherClanId = own, SourceRootId = record.Id, Detail = "$inn_clan_at_war", CanAct = founder };
                else if ((out_ != null && out_.State == 5) || (in_ != null && in_.State == 5))
                    row = new Entry { Kind = 7, OtherClanId = record.ClanRecordId, SourceRootId = rootId, Detail = "$inn_clan_ceasefire" };
                else row = new Entry { Kind = 0, OtherClanId = record.ClanRecordId, SourceRootId = rootId, Detail = "$inn_clan_diplomacy_neutral", CanAct = founder };
                // Clans without a name get the localized unnamed label.
                row.Name = string.IsNullOrWhiteSpace(record.ClanName) ? Localization.instance.Localize("$inn_clan_diplomacy_unnamed") : record.ClanName;
                // Raid and trade actions both target the other clan's id, whichever side the
                // relationship record came from.
                row.RaidTargetClanId = record.ClanRecordId; row.PartnerClanId = record.ClanRecordId;
                // Allied rows read and toggle trade sharing on this clan's own root.
                if (row.Kind == 3) { row.SettingsRootId = rootId; row.TradeShared = ClanRoster.SharesTradeWith(zdo, record.ClanRecordId); }
                // For an at-war row (Kind 4), raid targets are the other clan's settlements that
                // have a 12-character code and whose live ZDO still names that clan and the same
                // code.
                if (row.Kind == 4)
                {
                    foreach (FrithstoneRegistry.Record settlement in FrithstoneRegistry.All())
                    {
                        if (settlement.ClanId != record.ClanRecordId || settlement.SettlementCode.Length != 12) continue;
                        ZDO settlementZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(settlement.Id) : null;
                        if (settlementZdo == null || !settlementZdo.IsValid() || ClanRoster.SettlementClanIdOf(settlementZdo) != record.ClanRecordId ||
                            Innangard.Trade.SettlementCode.Of(settlementZdo) != settlement.SettlementCode) continue;
                        row.RaidTargets.Add(new RaidTarget { Code = settlement.SettlementCode, Name = string.IsNullOrWhiteSpace(settlement.Name) ? Localization.instance.Localize("$inn_clan_diplomacy_unnamed_village") : settlement.Name });
                    }
                    // Sorted by name, so the cycle order in Decline stays the same from one
                    // refresh to the next.
                    row.RaidTargets.Sort(delegate(RaidTarget left, RaidTarget right) { return string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase); });
                    // A raid by this clan takes precedence over one by the other clan; the row
                    // keeps the root and opposing clan id needed to end whichever raid is active.
                    ClanRoster.RaidWindow ownRaid = ClanRoster.ActiveRaidAgainst(zdo, record.ClanRecordId);
                    ClanRoster.RaidWindow otherRaid = ClanRoster.ActiveRaidAgainst(rootZdo, own);
                    string activeCode = string.Empty;
                    if (ownRaid != null) { row.RaidActive = true; row.RaidRootId = rootId; row.RaidOtherClanId = record.ClanRecordId; activeCode = ownRaid.SettlementCode; }
                    else if (otherRaid != null) { row.RaidActive = true; row.RaidRootId = record.Id; row.RaidOtherClanId = own; activeCode = otherRaid.SettlementCode; }
                    // With no active raid, the target last picked with the cycle button is
                    // restored from ChosenRaidTarget.
                    string chosen; if (activeCode.Length == 0 && ChosenRaidTarget.TryGetValue(record.ClanRecordId, out chosen)) activeCode = chosen;
                    // A missing or unknown code gives -1, which falls back to the first target.
                    // With no targets the index stays 0 and RaidTargetCode stays empty, so the
                    // raid start button stays disabled.
                    row.RaidTargetIndex = row.RaidTargets.FindIndex(delegate(RaidTarget item) { return item.Code == activeCode; });
                    if (row.RaidTargetIndex < 0) row.RaidTargetIndex = 0;
                    if (row.RaidTargets.Count > 0) row.RaidTargetCode = row.RaidTargets[row.RaidTargetIndex].Code;
                }
                _shown.Add(row);
            }
            // Rows are ordered by clan name, case-insensitively in the current culture.
            _shown.Sort(delegate(Entry left, Entry right) { return string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase); });
            _empty.text = Localization.instance.Localize(_shown.Count == 0 ? "$inn_clan_diplomacy_empty" : string.Empty);
            _empty.gameObject.SetActive(_shown.Count == 0);
            // Pooled row i draws entry i, and rows past the count are hidden for reuse.
            for (int i = 0; i < _shown.Count; i++) _rows.At(i).Show(_shown[i], stone, actor);
            _rows.HideFrom(_shown.Count);
        }
        private sealed class Entry
        {
            internal int Kind; internal string Name = string.Empty, Detail = string.Empty, OtherClanId = string.Empty;
            internal readonly List<RaidTarget> RaidTargets = new List<RaidTarget>();
            internal int RaidTargetIndex; internal string RaidTargetClanId = string.Empty, RaidTargetCode = string.Empty;
            internal string PartnerClanId = string.Empty, RaidOtherClanId = string.Empty; internal ZDOID SourceRootId, SettingsRootId, RaidRootId;
            internal bool TradeShared, RaidActive, CanAct;
        }
        private sealed class RaidTarget { internal string Code = string.Empty, Name = string.Empty; }
        private sealed class Row
        {
            internal RectTransform Root;
            private Text _name, _detail; private Button _action, _decline, _warOffer;
            private Entry _entry; private Frithstone _stone; private long _actor;
            /// <summary>
            /// Builds a row with a name, a detail text 220 wide and three buttons whose labels and
            /// roles Show sets per Kind.
            /// </summary>
            internal static Row Make(RectTransform parent)
            {
                Row row = new Row(); RowWidget widget = InnangardGui.Row(parent, string.Empty, 34f);
                row.Root = widget.Root; row._name = widget.Label; row._detail = widget.Value(220f, 16, TextAnchor.MiddleRight);
                row._action = widget.Button("$inn_clan_diplomacy_offer", 145f, row.Act);
                row._decline = widget.Button("$inn_clan_diplomacy_decline", 100f, row.Decline);
                row._warOffer = widget.Button("$inn_clan_war_offer", 120f, row.OfferWar);
                return row;
            }
            internal void Show(Entry entry, Frithstone stone, long actor)
            {
                _entry = entry; _stone = stone; _actor = actor;
                _name.text = entry.Name; _detail.text = Localization.instance.Localize(entry.Detail);
                // incoming covers pending alliance and war offers from the other clan, trade
                // covers allied rows, and open covers the neutral and at-war rows that use the
                // third button.
                bool incoming = entry.Kind == 2 || entry.Kind == 6; bool trade = entry.Kind == 3; bool open = entry.Kind == 0 || entry.Kind == 4;
                // The cycle selector takes the decline button's place only at war, with no active
                // raid and more than one target; with a single target there is nothing to cycle.
                bool selector = entry.Kind == 4 && !entry.RaidActive && entry.RaidTargets.Count > 1;
                if (entry.Kind == 4)
                {
                    // The index is inside the list here, because Refresh sets it within range
                    // whenever targets exist.
                    string target = entry.RaidTargets.Count > 0 ? entry.RaidTargets[entry.RaidTargetIndex].Name : Localization.instance.Localize("$inn_clan_raid_no_target");
                    _detail.text += " · " + Localization.instance.Localize(entry.RaidActive ? "$inn_clan_raid_target_active" : "$inn_clan_raid_target") + ": " + target;
                }
                // Ceasefire rows (Kind 7) show no main action.
                bool declarationRow = entry.Kind != 7;
                _action.gameObject.SetActive(declarationRow);
                _decline.gameObject.SetActive(incoming || trade || selector);
                _warOffer.gameObject.SetActive(open);
                // Kind 3 falls through to the end label; Kinds 4 to 6 then replace it with their
                // war labels.
                string action = entry.Kind == 0 ? "$inn_clan_diplomacy_offer" : entry.Kind == 1 ? "$inn_clan_diplomacy_cancel" :
                    entry.Kind == 2 ? "$inn_clan_diplomacy_accept" : "$inn_clan_diplomacy_end";
                if (entry.Kind == 4) action = "$inn_clan_war_end";
                else if (entry.Kind == 5) action = "$inn_clan_war_cancel";
                else if (entry.Kind == 6) action = "$inn_clan_war_accept";
                InnangardGui.Say(_action, action);
                string tradeAction = entry.TradeShared ? "$inn_clan_diplomacy_trade_shared_off" : "$inn_clan_diplomacy_trade_shared_on";
                // The second button toggles trade sharing on allied rows, cycles raid targets at
                // war, and declines an offer otherwise.
                string decline = trade ? tradeAction : selector ? "$inn_clan_raid_next_target" : "$inn_clan_diplomacy_decline";
                InnangardGui.Say(_decline, decline);
                // The third button starts or ends a raid at war and offers war on neutral rows.
                InnangardGui.Say(_warOffer, entry.Kind == 4
                    ? (entry.RaidActive ? "$inn_clan_raid_end" : "$inn_clan_raid_start")
                    : "$inn_clan_war_offer");
                InnangardGui.Usable(_action, entry.CanAct && declarationRow);
                InnangardGui.Usable(_decline, entry.CanAct && (incoming || trade || selector));
                // Ending an active raid is allowed whatever the PvP setting. A war offer needs
                // server PvP, and starting a raid also needs a 12-character target code and an
                // open raid window.
                InnangardGui.Usable(_warOffer, entry.CanAct && (entry.RaidActive || (ClanNetwork.ServerPvpEnabled && (entry.Kind != 4 || (entry.RaidTargetCode.Length == 12 && ClanNetwork.RaidWindowOpen)))));
            }
            private void Act()
            {
                // Kind 7 matches no branch below and sends nothing.
                if (_entry == null || !_entry.CanAct || _stone == null || _actor == 0L) return;
                // Kinds 1 and 3 both end the alliance, and Kinds 4 and 5 both end the war, each
                // using the root and clan id that Refresh chose for that Kind.
                if (_entry.Kind == 0) _stone.RequestClanAlliance(_actor, _entry.OtherClanId);
                else if (_entry.Kind == 1 || _entry.Kind == 3) _stone.RequestEndClanAlliance(_actor, _entry.SourceRootId, _entry.OtherClanId);
                else if (_entry.Kind == 2) _stone.RequestClanAllianceResponse(_actor, _entry.SourceRootId, _entry.OtherClanId, true);
                else if (_entry.Kind == 4 || _entry.Kind == 5) _stone.RequestEndClanWar(_actor, _entry.SourceRootId, _entry.OtherClanId);
                else if (_entry.Kind == 6) _stone.RequestClanWarResponse(_actor, _entry.SourceRootId, _entry.OtherClanId, true);
            }
            private void OfferWar()
            {
                if (_entry == null || !_entry.CanAct || _stone == null || _actor == 0L) return;
                // Checks PvP and the raid window again at click time instead of relying on the
                // button state set in Show.
                if (_entry.Kind == 0 && ClanNetwork.ServerPvpEnabled) _stone.RequestClanWar(_actor, _entry.OtherClanId);
                else if (_entry.Kind == 4)
                {
                    // An active raid is ended through the root and opposing clan id recorded in
                    // Refresh, which may belong to either clan.
                    if (_entry.RaidActive) _stone.RequestEndClanRaid(_actor, _entry.RaidRootId, _entry.RaidOtherClanId);
                    else if (ClanNetwork.ServerPvpEnabled && ClanNetwork.RaidWindowOpen && _entry.RaidTargetCode.Length == 12) _stone.RequestStartClanRaid(_actor, _entry.RaidTargetClanId, _entry.RaidTargetCode);
                }
            }
            /// <summary>
            /// The raid-target cycle changes only local state, while Kinds 2 and 6 reject offers
            /// and Kind 3 flips trade sharing through requests on the stone.
            /// </summary>
            private void Decline()
            {
                if (_entry != null && _entry.CanAct && _entry.Kind == 4 && !_entry.RaidActive && _entry.RaidTargets.Count > 1)
                {
                    // Cycling wraps around: with three targets, index 2 becomes (2 + 1) % 3 = 0.
                    _entry.RaidTargetIndex = (_entry.RaidTargetIndex + 1) % _entry.RaidTargets.Count;
                    _entry.RaidTargetCode = _entry.RaidTargets[_entry.RaidTargetIndex].Code;
                    // Stored so the next Refresh keeps this pick; the detail text is redrawn here
                    // directly, without a refresh.
                    ChosenRaidTarget[_entry.RaidTargetClanId] = _entry.RaidTargetCode;
                    _detail.text = Localization.instance.Localize(_entry.Detail) + " · " + Localization.instance.Localize("$inn_clan_raid_target") + ": " + _entry.RaidTargets[_entry.RaidTargetIndex].Name;
                }
                else if (_entry != null && _entry.CanAct && _stone != null && _actor != 0L && _entry.Kind == 2) _stone.RequestClanAllianceResponse(_actor, _entry.SourceRootId, _entry.OtherClanId, false);
                else if (_entry != null && _entry.CanAct && _stone != null && _actor != 0L && _entry.Kind == 6) _stone.RequestClanWarResponse(_actor, _entry.SourceRootId, _entry.OtherClanId, false);
                else if (_entry != null && _entry.CanAct && _stone != null && _actor != 0L && _entry.Kind == 3) _stone.RequestClanTradeSharing(_actor, _entry.SettingsRootId, _entry.PartnerClanId, !_entry.TradeShared);
            }
        }
    }
}
