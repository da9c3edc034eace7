/*
 * Shows the viewing clan's standing toward each other registered clan and sends the founder's
 * diplomacy and raid requests through the Frithstone. Build lays out a status card, a help toggle
 * and a pooled scrolling list once. Refresh then reads both clans' relationship records for each
 * valid clan and folds them into one Entry whose Kind picks the row's text, colour and buttons. It
 * binds the sorted entries to reused Row widgets. Row handlers send requests and, apart from the
 * raid target cycle, leave entries unchanged, so new state appears on a later Refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Innangard.Trade;
namespace Innangard.UI
{
    internal sealed class ClanDiplomacyTab : IPanelTab
    {
        public string LabelKey { get { return "$inn_clan_diplomacy_tab"; } }
        public bool Available { get { return true; } }
        /// <summary>
        /// Raid target picked with the &gt; button, keyed by the enemy clan's record id. It is
        /// static, so the choice outlives each Refresh and each tab instance. Refresh falls back to
        /// it only when no raid is running.
        /// </summary>
        private static readonly Dictionary<string, string> ChosenRaidTarget = new Dictionary<string, string>();
        private Text _heading,_note,_empty,_pvp,_raid;
        private RectTransform _status;
        private RowPool<Row> _rows;
        private GameObject _rulesRow;
        private Button _rulesButton;
        private bool _showRules;
        private Text _othersTitle;
        /// <summary>
        /// Colour used by Row.Show for pending alliance offers (Kind 1 and 2).
        /// </summary>
        private static readonly Color Heat = new Color(1f,.69f,.42f);
        public void Build(RectTransform body)
        {
            RectTransform v=InnangardGui.Stack(body,6,false,TextAnchor.UpperLeft,true);
            _heading=InnangardGui.Title(v,""); _status=InnangardGui.Card(v,2); _pvp=InnangardGui.Title(_status,""); _raid=InnangardGui.Note(_status,"");
            // The help flag is read only by Refresh, so the toggle redraws at once against the
            // stone the panel is open for. With no open stone, the change shows on the next
            // Refresh.
            var rr=InnangardGui.Row(v,"",30f); _rulesRow=rr.Root.gameObject; _rulesButton=rr.Button("$inn_trade_help",90f,delegate{_showRules=!_showRules; var s=InnangardGui.OpenFor; if(s!=null)Refresh(s);}); InnangardGui.Hint(_rulesButton,"$inn_trade_help_hint");
            _note=InnangardGui.Note(v,""); _othersTitle=InnangardGui.Title(v,""); _empty=InnangardGui.Note(v,"");
            // The list area gets flexible size so it takes the leftover height. Its zero minimum
            // and preferred width keep the rows' own width from driving the layout.
            RectTransform scroll=InnangardGui.Stack(v,0f,false,TextAnchor.UpperLeft,true); UnityEngine.UI.LayoutElement grow=scroll.gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
            grow.flexibleWidth=1f; grow.flexibleHeight=1f; grow.minWidth=0f; grow.preferredWidth=0f;
            // Row.Make builds each pooled row; Refresh rebinds rows by index with Show, so a Row
            // keeps no state beyond its current Entry.
            _rows=new RowPool<Row>(InnangardGui.Scroller(scroll,4f),Row.Make,r=>r.Root.gameObject);
        }
        public void Opened(Frithstone frithstone) { Refresh(frithstone); }
        public void Refresh(Frithstone stone)
        {
            if(stone==null)return; ZDO own=stone.ClanDataZdo;
            // A stone whose clan data is not in the roster gets only the unavailable heading.
            // Every other part is hidden, and all pooled rows are hidden from index 0.
            if(!ClanRoster.Exists(own))
            {
                _heading.text=Localization.instance.Localize("$inn_clan_diplomacy_unavailable"); _heading.gameObject.SetActive(true); _note.text=""; _empty.text="";_empty.gameObject.SetActive(false); _status.gameObject.SetActive(false); _rulesRow.SetActive(false); _othersTitle.gameObject.SetActive(false); _rows.HideFrom(0); return;
            }
            _heading.gameObject.SetActive(false); _status.gameObject.SetActive(true); _rulesRow.SetActive(true); _othersTitle.gameObject.SetActive(true);
            // viewer is 0 with no local player, and 0 never counts as founder. Only the founder
            // gets CanAct, so everyone else sees rows without buttons.
            string ownId=ClanRoster.IdOf(own); ZDOID root=stone.ClanRootId; Player local=Player.m_localPlayer; long viewer=local!=null?local.GetPlayerID():0L; bool founder=viewer!=0L&&viewer==ClanRoster.FounderOf(own);
            _pvp.text=Localization.instance.Localize(ClanNetwork.ServerPvpEnabled?"$inn_clan_pvp_server_enabled":"$inn_clan_pvp_server_disabled"); _pvp.color=ClanNetwork.ServerPvpEnabled?InnangardGui.Good:InnangardGui.Warning;
            _raid.text=Localization.instance.Localize("$inn_clan_raid_hours_label")+": "+ClanNetwork.RaidHoursSummary+" · "+Localization.instance.Localize(ClanNetwork.RaidWindowOpen?"$inn_clan_raid_window_now_open":"$inn_clan_raid_window_now_closed"); _raid.gameObject.SetActive(ClanNetwork.ServerPvpEnabled);
            _note.text=Localization.instance.Localize("$inn_clan_diplomacy_desc"); _note.gameObject.SetActive(_showRules); InnangardGui.Chosen(_rulesButton,_showRules); _othersTitle.text=Localization.instance.Localize("$inn_clan_diplomacy_others");
            _shown.Clear();
            foreach(FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                // Skips this clan's own root and any record whose clan record id is not 32
                // characters or differs from its clan id. The live ZDO must also still hold that
                // same clan.
                if(record.Id==root||record.ClanRecordId.Length!=32||record.ClanRecordId!=record.ClanId)continue;
                ZDO zdo=ZDOMan.instance!=null?ZDOMan.instance.GetZDO(record.Id):null;
                if(zdo==null||!zdo.IsValid()||!ClanRoster.Exists(zdo)||ClanRoster.IdOf(zdo)!=record.ClanRecordId)continue;
                // outgoing is this clan's record about the other clan; inbound is the other clan's
                // record about this clan. Both are read because either record may carry the state.
                // The flags below count only records not marked Incoming.
                ClanRoster.Relationship outgoing=ClanRoster.RelationshipOf(own,record.ClanRecordId); ClanRoster.Relationship inbound=ClanRoster.RelationshipOf(zdo,ownId);
                Entry item=null;
                bool outgoingFriend=outgoing!=null&&outgoing.State==1&&!outgoing.Incoming;
                bool inboundFriend=inbound!=null&&inbound.State==1&&!inbound.Incoming;
                bool outgoingWar=outgoing!=null&&outgoing.State==3&&!outgoing.Incoming;
                bool inboundWar=inbound!=null&&inbound.State==3&&!inbound.Incoming;
                // When both clans hold a pending offer toward each other, only one side may
                // accept. The side whose id sorts ordinally after the other's gets an Accept row
                // sourced from the other clan's record; the other side falls through to its own
                // outgoing offer. For example, with ids starting "b" and "a", the "b" side sees
                // Accept and the "a" side sees Cancel. The war flags use the same rule.
                bool lowOwnIdentityOwnsPair=outgoingFriend&&inboundFriend&&string.CompareOrdinal(ownId,record.ClanRecordId)>0;
                bool lowOwnIdentityOwnsWar=outgoingWar&&inboundWar&&string.CompareOrdinal(ownId,record.ClanRecordId)>0;
                // Kinds are tested in priority order: alliance states, then war states, then
                // ceasefire. Outgoing kinds point at this clan's root and the other clan's id.
                // Incoming kinds point at the other clan's root, keyed by this clan's id, which is
                // the record that produced the state. Ceasefire leaves CanAct false, so its row
                // has no buttons.
                if(lowOwnIdentityOwnsPair)item=new Entry{Kind=2,OtherClanId=ownId,SourceRootId=record.Id,Detail="$inn_clan_diplomacy_incoming",CanAct=founder};
                else if(outgoingFriend)item=new Entry{Kind=1,OtherClanId=record.ClanRecordId,SourceRootId=root,Detail="$inn_clan_diplomacy_outgoing",CanAct=founder};
                else if(outgoing!=null&&outgoing.State==2)item=new Entry{Kind=3,OtherClanId=record.ClanRecordId,SourceRootId=root,Detail="$inn_clan_diplomacy_allied",CanAct=founder};
                else if(inboundFriend)item=new Entry{Kind=2,OtherClanId=ownId,SourceRootId=record.Id,Detail="$inn_clan_diplomacy_incoming",CanAct=founder};
                else if(inbound!=null&&inbound.State==2)item=new Entry{Kind=3,OtherClanId=ownId,SourceRootId=record.Id,Detail="$inn_clan_diplomacy_allied",CanAct=founder};
                else if(lowOwnIdentityOwnsWar)item=new Entry{Kind=6,OtherClanId=ownId,SourceRootId=record.Id,Detail="$inn_clan_war_incoming",CanAct=founder};
                else if(outgoingWar)item=new Entry{Kind=5,OtherClanId=record.ClanRecordId,SourceRootId=root,Detail="$inn_clan_war_outgoing",CanAct=founder};
                else if(inboundWar)item=new Entry{Kind=6,OtherClanId=ownId,SourceRootId=record.Id,Detail="$inn_clan_war_incoming",CanAct=founder};
                else if(outgoing!=null&&outgoing.State==4)item=new Entry{Kind=4,OtherClanId=record.ClanRecordId,SourceRootId=root,Detail="$inn_clan_at_war",CanAct=founder};
                else if(inbound!=null&&inbound.State==4)item=new Entry{Kind=4,OtherClanId=ownId,SourceRootId=record.Id,Detail="$inn_clan_at_war",CanAct=founder};
                else if((outgoing!=null&&outgoing.State==5)||(inbound!=null&&inbound.State==5))item=new Entry{Kind=7,OtherClanId=record.ClanRecordId,SourceRootId=root,Detail="$inn_clan_ceasefire"};
                else item=new Entry{Kind=0,OtherClanId=record.ClanRecordId,SourceRootId=root,Detail="$inn_clan_diplomacy_neutral",CanAct=founder};
                // RaidTargetClanId and PartnerClanId always hold the other clan's id. OtherClanId
                // can instead be this clan's own id for incoming kinds.
                item.Name=string.IsNullOrWhiteSpace(record.ClanName)?Localization.instance.Localize("$inn_clan_diplomacy_unnamed"):record.ClanName; item.RaidTargetClanId=record.ClanRecordId; item.PartnerClanId=record.ClanRecordId;
                // For allies, trade sharing is read from this clan's record, and the toggle writes
                // it through this clan's root.
                if(item.Kind==3){item.SettingsRootId=root;item.TradeShared=ClanRoster.SharesTradeWith(own,record.ClanRecordId);}
                // Only at-war rows collect raid targets. A target is one of the other clan's
                // settlements with a 12-character code whose live ZDO still belongs to that clan
                // and carries the same code.
                if(item.Kind==4)
                {
                    foreach(FrithstoneRegistry.Record site in FrithstoneRegistry.All())
                    {
                        if(site.ClanId!=record.ClanRecordId||site.SettlementCode.Length!=12)continue;
                        ZDO siteZdo=ZDOMan.instance!=null?ZDOMan.instance.GetZDO(site.Id):null;
                        if(siteZdo!=null&&siteZdo.IsValid()&&ClanRoster.SettlementClanIdOf(siteZdo)==record.ClanRecordId&&SettlementCode.Of(siteZdo)==site.SettlementCode)item.RaidTargets.Add(new RaidTarget{Code=site.SettlementCode,Name=string.IsNullOrWhiteSpace(site.Name)?Localization.instance.Localize("$inn_clan_diplomacy_unnamed_village"):site.Name});
                    }
                    item.RaidTargets.Sort((left,right)=>string.Compare(left.Name,right.Name,StringComparison.CurrentCultureIgnoreCase));
                    // A raid found on this clan's record takes precedence over one on the other
                    // clan's record. The Raid fields then name the root holding that raid and the
                    // id it is keyed by, which OfferWar passes when ending it.
                    ClanRoster.RaidWindow outgoingRaid=ClanRoster.ActiveRaidAgainst(own,record.ClanRecordId);
                    ClanRoster.RaidWindow incomingRaid=ClanRoster.ActiveRaidAgainst(zdo,ownId);
                    string activeCode=string.Empty;
                    if(outgoingRaid!=null){item.RaidActive=true;item.RaidRootId=root;item.RaidOtherClanId=record.ClanRecordId;activeCode=outgoingRaid.SettlementCode;}
                    else if(incomingRaid!=null){item.RaidActive=true;item.RaidRootId=record.Id;item.RaidOtherClanId=ownId;activeCode=incomingRaid.SettlementCode;}
                    // The shown target is the running raid's site, else the remembered choice,
                    // else the first target by name. For example, targets Ash, Birch and Cove with
                    // Cove remembered give index 2, while an unmatched code gives index 0.
                    // RaidTargetCode stays empty when there are no targets, which keeps Start
                    // disabled.
                    if(activeCode.Length==0&&ChosenRaidTarget.TryGetValue(record.ClanRecordId,out string chosen))activeCode=chosen;
                    item.RaidTargetIndex=item.RaidTargets.FindIndex(target=>target.Code==activeCode); if(item.RaidTargetIndex<0)item.RaidTargetIndex=0; if(item.RaidTargets.Count>0)item.RaidTargetCode=item.RaidTargets[item.RaidTargetIndex].Code;
                }
                _shown.Add(item);
            }
            // Sorting by name (case-insensitive, current culture) keeps row order independent of
            // registry order.
            _shown.Sort((left,right)=>string.Compare(left.Name,right.Name,StringComparison.CurrentCultureIgnoreCase));
            _empty.text=Localization.instance.Localize(_shown.Count==0?"$inn_clan_diplomacy_empty":""); _empty.gameObject.SetActive(_shown.Count==0);
            // Row i is rebound to entry i, and every pooled row past the last entry is hidden.
            for(int i=0;i<_shown.Count;i++)_rows.At(i).Show(_shown[i],stone,viewer); _rows.HideFrom(_shown.Count);
        }
        private readonly List<Entry> _shown=new List<Entry>();
        /// <summary>
        /// One other clan's row data, rebuilt on each Refresh. Kind values, by their detail keys: 0
        /// neutral, 1 and 2 outgoing and incoming alliance offer, 3 allied, 4 at war, 5 and 6
        /// outgoing and incoming war offer, 7 ceasefire. SourceRootId with OtherClanId name the
        /// relationship record that actions target.
        /// </summary>
        private sealed class Entry
        {
            internal int Kind; internal string Name="",Detail="",OtherClanId="",PartnerClanId="",RaidOtherClanId="",RaidTargetClanId="",RaidTargetCode=""; internal ZDOID SourceRootId,SettingsRootId; internal bool TradeShared,CanAct,RaidActive; internal ZDOID RaidRootId; internal int RaidTargetIndex; internal readonly List<RaidTarget> RaidTargets=new List<RaidTarget>();
        }
        private sealed class RaidTarget{internal string Code="",Name="";}
        /// <summary>
        /// Reusable list row. Show binds it to an Entry, a stone and the acting player, and the
        /// button handlers act on whatever was bound last.
        /// </summary>
        private sealed class Row
        {
            internal RectTransform Root;
            private Text _name,_detail,_target;
            private Button _next,_action,_decline,_warOffer;
            private Entry _entry;
            private Frithstone _stone;
            private long _actor;
            internal static Row Make(RectTransform parent)
            {
                Row r=new Row(); RowWidget w=InnangardGui.Row(parent,"",34f); r.Root=w.Root; r._name=w.Label; r._detail=w.Value(220f,16,TextAnchor.MiddleRight); r._target=w.Value(170f,16,TextAnchor.MiddleRight); r._next=w.Button(">",36f,r.NextTarget); r._action=w.Button("$inn_clan_diplomacy_offer",145f,r.Act);r._decline=w.Button("$inn_clan_diplomacy_decline",100f,r.Decline);r._warOffer=w.Button("$inn_clan_war_offer",120f,r.OfferWar); return r;
            }
            /// <summary>
            /// Refresh and NextTarget keep RaidTargetIndex in range, and the index is read only
            /// when targets exist.
            /// </summary>
            private string TargetName()=>_entry.RaidTargets.Count>0?_entry.RaidTargets[_entry.RaidTargetIndex].Name:Localization.instance.Localize("$inn_clan_raid_no_target");
            /// <summary>
            /// The label switches from the chosen-target wording to the raid-site wording once a
            /// raid is running.
            /// </summary>
            private void ShowTarget()=>_target.text=string.Format(Localization.instance.Localize(_entry.RaidActive?"$inn_clan_raid_site_value":"$inn_clan_raid_target_value"),TargetName());
            internal void Show(Entry e,Frithstone s,long actor)
            {
                // Allied rows ignore Detail and show whether trade is shared. War kinds are
                // coloured as warnings, allies as good, pending alliance offers with Heat, and
                // neutral and ceasefire rows muted.
                _entry=e;_stone=s;_actor=actor; _name.text=e.Name; _detail.text=Localization.instance.Localize(e.Kind==3?(e.TradeShared?"$inn_clan_diplomacy_allied_trade":"$inn_clan_diplomacy_allied_no_trade"):e.Detail); InnangardGui.Hint(_detail,e.Kind==7?"$inn_clan_ceasefire_hint":null);_detail.color=e.Kind==4||e.Kind==5||e.Kind==6?InnangardGui.Warning:e.Kind==3?InnangardGui.Good:e.Kind==1||e.Kind==2?Heat:InnangardGui.Muted;
                bool raidRow=e.Kind==4; _target.gameObject.SetActive(raidRow); if(raidRow)ShowTarget();
                // Decline appears for incoming offers and, relabelled as the trade toggle, for
                // allies. > appears only when choosing among two or more targets with no raid
                // running. The war button is War offer on neutral rows while server PvP is on, and
                // Start or End raid on at-war rows while PvP is on or a raid is running.
                bool inboundOffer=e.Kind==2||e.Kind==6,allied=e.Kind==3; bool canWarOffer=e.Kind==0&&ClanNetwork.ServerPvpEnabled,canShowRaidNext=raidRow&&!e.RaidActive&&e.RaidTargets.Count>1,canShowRaidOffer=raidRow&&(ClanNetwork.ServerPvpEnabled||e.RaidActive),canShowWarOffer=canWarOffer||canShowRaidOffer,offerCeasefire=e.Kind!=7;
                _action.gameObject.SetActive(e.CanAct==true&&offerCeasefire);_decline.gameObject.SetActive(e.CanAct==true&&(inboundOffer||allied));_next.gameObject.SetActive(e.CanAct==true&&canShowRaidNext);_warOffer.gameObject.SetActive(e.CanAct==true&&canShowWarOffer);InnangardGui.Hint(_next,"$inn_clan_raid_next_target");
                string key=e.Kind==0?"$inn_clan_diplomacy_offer":e.Kind==1?"$inn_clan_diplomacy_cancel":e.Kind==2?"$inn_clan_diplomacy_accept":"$inn_clan_diplomacy_end"; if(e.Kind==4)key="$inn_clan_war_end"; else if(e.Kind==5)key="$inn_clan_war_cancel"; else if(e.Kind==6)key="$inn_clan_war_accept";
                InnangardGui.Say(_action,key); InnangardGui.Say(_decline,allied?"$inn_clan_diplomacy_trade":"$inn_clan_diplomacy_decline"); InnangardGui.Chosen(_decline,allied&&e.TradeShared);InnangardGui.Hint(_decline,allied?(e.TradeShared?"$inn_clan_diplomacy_trade_on_hint":"$inn_clan_diplomacy_trade_off_hint"):null);InnangardGui.Say(_warOffer,raidRow?(e.RaidActive?"$inn_clan_raid_end":"$inn_clan_raid_start"):"$inn_clan_war_offer");
                // A visible war button can still be disabled. On raid rows, starting needs server
                // PvP, a 12-character target code and an open raid window, while ending a running
                // raid is always usable. The hint reports a missing target first, otherwise the
                // raid hours.
                InnangardGui.Usable(_action,e.CanAct==true&&offerCeasefire);InnangardGui.Usable(_decline,e.CanAct==true&&(inboundOffer||allied));InnangardGui.Usable(_next,e.CanAct==true&&canShowRaidNext); bool hasChosenTarget=e.RaidTargetCode.Length==12; bool canUseWarOffer=e.CanAct==true&&(e.RaidActive||(ClanNetwork.ServerPvpEnabled&&(!raidRow||(hasChosenTarget&&ClanNetwork.RaidWindowOpen)))); InnangardGui.Usable(_warOffer,canUseWarOffer); InnangardGui.Hint(_warOffer,canUseWarOffer||!raidRow?null:(!hasChosenTarget?"$inn_clan_raid_no_target":string.Format(Localization.instance.Localize("$inn_clan_raid_why_closed"),ClanNetwork.RaidHoursSummary)));
            }
            private static string Ask(string key,string name)=>string.Format(Localization.instance.Localize(key),name);
            /// <summary>
            /// Kinds 3, 4 and 6 wait for a confirmation dialog; kinds 0, 1, 2 and 5 send at once.
            /// The stone, actor, source and id are copied into locals, so a confirm answered later
            /// still targets the clicked entry even if Refresh has rebound this pooled row
            /// meanwhile.
            /// </summary>
            private void Act()
            {
                if(_entry==null||_entry.CanAct!=true||_stone==null||_actor==0L)return;
                Frithstone stone=_stone; long actor=_actor; ZDOID source=_entry.SourceRootId; string other=_entry.OtherClanId;
                switch(_entry.Kind)
                {
                    case 0:stone.RequestClanAlliance(actor,other);break;case 1:stone.RequestEndClanAlliance(actor,source,other);break;
                    case 2:stone.RequestClanAllianceResponse(actor,source,other,true);break;
                    case 3:InnangardGui.Confirm(Ask("$inn_clan_alliance_end_ask",_entry.Name),"$inn_clan_diplomacy_end",()=>stone.RequestEndClanAlliance(actor,source,other));break;
                    case 4:InnangardGui.Confirm(Ask("$inn_clan_war_end_ask",_entry.Name),"$inn_clan_war_end",()=>stone.RequestEndClanWar(actor,source,other));break;
                    case 5:stone.RequestEndClanWar(actor,source,other);break;
                    case 6:InnangardGui.Confirm(Ask("$inn_clan_war_accept_ask",_entry.Name),"$inn_clan_war_accept",()=>stone.RequestClanWarResponse(actor,source,other,true));break;
                }
            }
            /// <summary>
            /// Re-checks the conditions Show used for the war button, in order. First a confirmed
            /// war offer on a neutral row, then ending a running raid without confirmation, then a
            /// confirmed raid start on the selected settlement code.
            /// </summary>
            private void OfferWar()
            {
                if(_entry==null||_entry.CanAct!=true||_stone==null||_actor==0L)return;
                Frithstone stone=_stone; long actor=_actor;
                if(_entry.Kind==0&&ClanNetwork.ServerPvpEnabled){string other=_entry.OtherClanId; InnangardGui.Confirm(Ask("$inn_clan_war_offer_ask",_entry.Name),"$inn_clan_war_offer",()=>stone.RequestClanWar(actor,other));}
                else if(_entry.Kind==4&&_entry.RaidActive)stone.RequestEndClanRaid(actor,_entry.RaidRootId,_entry.RaidOtherClanId);
                else if(_entry.Kind==4&&ClanNetwork.ServerPvpEnabled&&ClanNetwork.RaidWindowOpen&&_entry.RaidTargetCode.Length==12){string clan=_entry.RaidTargetClanId,code=_entry.RaidTargetCode; InnangardGui.Confirm(Ask("$inn_clan_raid_start_ask",TargetName()),"$inn_clan_raid_start",()=>stone.RequestStartClanRaid(actor,clan,code));}
            }
            /// <summary>
            /// Cycles the target forward with wrap-around; for example, three targets at index 2 go
            /// to index 0. It records the code in ChosenRaidTarget so the next Refresh keeps the
            /// choice, and only the label is redrawn here.
            /// </summary>
            private void NextTarget()
            {
                if(_entry==null||_entry.CanAct!=true||_entry.Kind!=4||_entry.RaidActive||_entry.RaidTargets.Count<=1)return;
                _entry.RaidTargetIndex=(_entry.RaidTargetIndex+1)%_entry.RaidTargets.Count; _entry.RaidTargetCode=_entry.RaidTargets[_entry.RaidTargetIndex].Code; ChosenRaidTarget[_entry.RaidTargetClanId]=_entry.RaidTargetCode; ShowTarget();
            }
            /// <summary>
            /// For allies this is the trade toggle: it requests the opposite of the current
            /// TradeShared through this clan's root. For incoming offers it sends a refusal to the
            /// record's source root.
            /// </summary>
            private void Decline()
            {
                if(_entry==null||_entry.CanAct!=true||_stone==null||_actor==0L)return;
                if(_entry.Kind==2)_stone.RequestClanAllianceResponse(_actor,_entry.SourceRootId,_entry.OtherClanId,false);
                else if(_entry.Kind==6)_stone.RequestClanWarResponse(_actor,_entry.SourceRootId,_entry.OtherClanId,false);
                else if(_entry.Kind==3)_stone.RequestClanTradeSharing(_actor,_entry.SettingsRootId,_entry.PartnerClanId,!_entry.TradeShared);
            }
        }
    }
}
