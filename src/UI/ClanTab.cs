/*
 * Hosts the clan sections as pages behind a page strip and decides which ones the local player may
 * see. Build creates one flexible page per section, with only the members page showing. Opened and
 * Refresh re-evaluate strip visibility for the given stone and forward to the selected section.
 * Picking a strip entry switches the active page and opens that section.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace Innangard.UI
{
    internal sealed class ClanTab : IPanelTab
    {
        public string LabelKey { get { return "$inn_clan_tab"; } }
        public bool Available { get { return true; } }
        /// <summary>
        /// These indexes match the order of _sections and of the strip labels in Build, so all
        /// three must change together.
        /// </summary>
        private const int MembersPage=0,VillagesPage=1,DiplomacyPage=2,DefencePage=3;
        private readonly IPanelTab[] _sections=new IPanelTab[] {new ClanMembersSection(),new ClanVillagesTab(),new ClanDiplomacyTab(),new ClanDefenseTab()};
        private readonly List<RectTransform> _pages=new List<RectTransform>();
        private PageStrip _strip;
        private int _selected=-1;
        private Frithstone _stone;
        public void Build(RectTransform body)
        {
            _pages.Clear();
            RectTransform v=InnangardGui.Stack(body,8,false,TextAnchor.UpperLeft,true);
            _strip=InnangardGui.Pages(v,new[]{"$inn_clan_group_members","$inn_clan_group_villages","$inn_clan_group_diplomacy","$inn_clan_group_defense"},Select);
            for(int i=0;i<_sections.Length;i++)
            {
                RectTransform c=InnangardGui.Stack(v,0,false,TextAnchor.UpperLeft,true); UnityEngine.UI.LayoutElement grow=c.gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
                grow.flexibleWidth=1f; grow.flexibleHeight=1f; grow.minHeight=60f;
                _pages.Add(c); if (i!=MembersPage) c.gameObject.SetActive(false);
                _sections[i].Build(c);
            }
            _selected=MembersPage;
        }
        public void Opened(Frithstone frithstone) { _stone=frithstone; SyncMemberSections(frithstone); if(_selected<0)return; _sections[_selected].Opened(frithstone); }
        public void Refresh(Frithstone frithstone)
        {
            // A different stone is handled as a fresh open before the selected section refreshes,
            // so that section gets both Opened and Refresh for it.
            if(frithstone!=null&&frithstone!=_stone) Opened(frithstone); else SyncMemberSections(frithstone);
            if(_selected>=0)_sections[_selected].Refresh(frithstone);
        }
        private void SyncMemberSections(Frithstone frithstone)
        {
            if(_strip==null)return;
            // actor is 0 with no local player, which never passes the founder check. Founder here
            // means the stone's owner.
            long actor=Player.m_localPlayer!=null?Player.m_localPlayer.GetPlayerID():0; bool member=frithstone!=null&&ClanRoster.IsMember(frithstone.ClanDataZdo,actor),founder=frithstone!=null&&actor!=0&&frithstone.OwnerId==actor,home=Utangard.IsAt(frithstone);
            // Villages shows at home, for members, or for the owner once any clan exists.
            // Diplomacy needs membership away from home, Members hides at home, and Defence needs
            // membership.
            bool seat=home||member||(founder&&AnyClanInWorld());
            bool[] show=new bool[_sections.Length]; show[MembersPage]=!home;show[VillagesPage]=seat;show[DiplomacyPage]=member&&!home;show[DefencePage]=member;
            for(int i=0;i<show.Length;i++)if(show[i])_strip.Show(i,true);
            for(int i=0;i<show.Length;i++)if(!show[i])_strip.Show(i,false);
        }
        private static bool AnyClanInWorld()
        {
            // Counts a record as a clan by the same test the diplomacy list uses: a 32-character
            // clan record id equal to its clan id.
            foreach(FrithstoneRegistry.Record record in FrithstoneRegistry.All())if(record.ClanRecordId.Length==32&&record.ClanId==record.ClanRecordId)return true;
            return false;
        }
        private void Select(int index)
        {
            // Out-of-range and already-selected indexes are ignored, so reselecting a page does
            // not reopen its section.
            if (index<0||index>=_sections.Length||index==_selected) return;
            for(int i=0;i<_pages.Count;i++)if(_pages[i]!=null)_pages[i].gameObject.SetActive(i==index);
            // The section opens against the stone the panel is currently open for; with none, only
            // the page switches.
            _selected=index; Frithstone stone=InnangardGui.OpenFor; if(stone!=null)_sections[index].Opened(stone);
        }
    }
}
