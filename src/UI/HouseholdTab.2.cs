using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>Who belongs to the settlement, and what title each holds.</summary>
///
/// <para>Lists the players online and everyone the roster holds, with their titles. Only the
/// founder can change a title; everyone else sees the same list with the controls dimmed.</para>
internal sealed class HouseholdTab : IPanelTab
{
    private const float NameWidth = 260f;
    private const float ButtonWidth = 150f;

    private readonly List<Entry> _shown = new();

    private Text _note;
    private Text _nobody;
    private RowPool<Row> _rows;

    /// <summary>One member as this screen shows them.</summary>
    private sealed class Entry
    {
        internal long PlayerId;
        internal string Name = string.Empty;
        internal SettlementRoster.Title Rank;
        internal bool Founder;
    }

    public string LabelKey => "$inn_household_tab";

    public bool Available => true;

    public void Build(RectTransform body)
    {
        // A rebuild starts empty so stale entries from an earlier panel are not shown against new
        // rows.
        _shown.Clear();

        RectTransform stack = InnangardGui.Stack(body, 6f);
        _note = InnangardGui.Note(stack, Localization.instance.Localize("$inn_household_desc"));
        _nobody = InnangardGui.Note(stack, Localization.instance.Localize("$inn_household_nobody"));

        // The roster scrolls inside a region that takes the remaining space.
        RectTransform region = InnangardGui.Stack(stack, 0f);
        LayoutElement sized = region.gameObject.AddComponent<LayoutElement>();
        sized.flexibleWidth = 1f;
        sized.flexibleHeight = 1f;
        sized.minWidth = 0f;
        // A zero preferred width with flexible width 1 lets the region take whatever the stack
        // leaves rather than sizing to its content.
        sized.preferredWidth = 0f;

        RectTransform list = InnangardGui.Scroller(region, 4f);

        _rows = new RowPool<Row>(list, Row.Make, row => row.Root.gameObject);
    }

    public void Opened(Frithstone frithstone)
    {
        Refresh(frithstone);
    }

    public void Refresh(Frithstone frithstone)
    {
        if (frithstone == null)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        // Zero stands for no local player; with it the founder check below always fails.
        long self = player != null ? player.GetPlayerID() : 0L;

        // Only the founder re-titles, so anyone else is shown the same list with its controls dimmed.
        bool founder = self != 0L && self == frithstone.OwnerId;

        Gather(frithstone);

        _note.text = Localization.instance.Localize(founder
            ? "$inn_household_desc"
            : "$inn_household_not_founder");
        // The "nobody" note shows only when both the online list and the roster are empty.
        _nobody.gameObject.SetActive(_shown.Count == 0);

        for (int i = 0; i < _shown.Count; i++)
        {
            _rows.At(i).Show(_shown[i], founder, frithstone, self);
        }

        // Rows past the current count are hidden, not destroyed, so the pool reuses them on the
        // next refresh.
        _rows.HideFrom(_shown.Count);
    }

    private void Gather(Frithstone frithstone)
    {
        _shown.Clear();

        ZNetView net = frithstone.Net;
        ZDO clan = net != null && net.IsValid() ? net.GetZDO() : null;
        // With no valid network object the roster reads as empty and only online players are
        // listed.
        List<SettlementRoster.Member> titled = clan != null
            ? SettlementRoster.Read(clan)
            : new List<SettlementRoster.Member>();

        // Everyone online, by the name the peer list knows them by.
        if (ZNet.instance != null)
        {
            foreach (ZNet.PlayerInfo peer in ZNet.instance.GetPlayerList())
            {
                long who = PlayerIdOf(peer);
                // A peer whose player id cannot be resolved is left out rather than listed under
                // id zero.
                if (who == 0L)
                {
                    continue;
                }

                _shown.Add(new Entry
                {
                    PlayerId = who,
                    Name = peer.m_name,
                    Rank = Rank(titled, who),
                    Founder = who == frithstone.OwnerId
                });
            }
        }

        // And those the roster holds who are not online, so nobody vanishes from the list.
        foreach (SettlementRoster.Member member in titled)
        {
            // Online players are added first, so a roster member who is also online keeps the
            // peer-list name, not the roster name.
            if (_shown.Exists(entry => entry.PlayerId == member.PlayerId))
            {
                continue;
            }

            _shown.Add(new Entry
            {
                PlayerId = member.PlayerId,
                Name = member.Name,
                Rank = member.Rank,
                Founder = false
            });
        }

        // The founder leads, then higher titles, then the rest by name.
        _shown.Sort((one, other) => one.Founder != other.Founder
            ? one.Founder ? -1 : 1
            : one.Rank != other.Rank
                ? other.Rank.CompareTo(one.Rank)
                : string.Compare(one.Name, other.Name, StringComparison.OrdinalIgnoreCase));
    }

    // The local player is recognised directly; anyone else is found through their character's ZDO.
    private static long PlayerIdOf(ZNet.PlayerInfo peer)
    {
        Player local = Player.m_localPlayer;
        // The local player's own character may lack a readable player id on its ZDO, so it is
        // matched by ZDOID first.
        if (local != null && local.GetZDOID() == peer.m_characterID)
        {
            return local.GetPlayerID();
        }

        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
        // A peer whose character ZDO is not loaded locally yields zero and so is skipped.
        return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
    }

    private static SettlementRoster.Title Rank(List<SettlementRoster.Member> titled, long who)
    {
        foreach (SettlementRoster.Member member in titled)
        {
            if (member.PlayerId == who)
            {
                return member.Rank;
            }
        }

        return SettlementRoster.Title.None;
    }

    /// <summary>One member. Title changes are requested through the frithstone.</summary>
    private sealed class Row
    {
        internal RectTransform Root;
        private Text _name;
        private Text _rank;
        private Button _raise;
        private long _who;
        private Frithstone _stone;
        private long _asker;
        private SettlementRoster.Title _held;
        private bool _canSteward;

        internal static Row Make(RectTransform parent)
        {
            var row = new Row();
            RowWidget widget = InnangardGui.Row(parent, string.Empty, 32f);
            row.Root = widget.Root;
            row._name = widget.Label;
            row._rank = widget.Value(NameWidth, 16, TextAnchor.MiddleRight);
            row._raise = widget.Button("$inn_household_raise", ButtonWidth, row.Toggle);
            return row;
        }

        private void Toggle()
        {
            // Does nothing until Show has bound the row to a stone, a real asker and a real
            // member.
            if (_stone == null || _asker == 0L || _who == 0L)
            {
                return;
            }

            // One button, two moves: an untitled member becomes Steward; a member outside the clan
            // loses any title; a Leader gains the steward title and a Leader-and-Steward loses it.
            SettlementRoster.Title next = _held == SettlementRoster.Title.None
                ? SettlementRoster.Title.Steward
                : !_canSteward
                    ? SettlementRoster.Title.None
                    : _held == SettlementRoster.Title.Leader
                        ? SettlementRoster.Title.LeaderAndSteward
                        : _held == SettlementRoster.Title.LeaderAndSteward
                            ? SettlementRoster.Title.Leader
                            : SettlementRoster.Title.None;

            // Only a request is sent; the list changes when the roster is read again on the next
            // refresh.
            _stone.RequestTitle(_asker, _who, next, _name.text);
        }

        internal void Show(Entry entry, bool founder, Frithstone stone, long asker)
        {
            _who = entry.PlayerId;
            _stone = stone;
            _asker = asker;
            _held = entry.Rank;
            // Computed per show, so a row reused for another member never carries the previous
            // member's clan standing.
            _canSteward = stone != null && ClanRoster.IsMember(stone.ClanDataZdo, entry.PlayerId);

            // An empty name falls back to the numeric player id so the row is never blank.
            _name.text = entry.Name.Length > 0 ? entry.Name : entry.PlayerId.ToString();
            _rank.text = Localization.instance.Localize(entry.Founder
                ? "$inn_household_founder"
                : entry.Rank == SettlementRoster.Title.Leader
                    ? "$inn_household_leader"
                    : entry.Rank == SettlementRoster.Title.Steward
                        ? "$inn_household_steward"
                        : entry.Rank == SettlementRoster.Title.LeaderAndSteward
                            ? "$inn_household_leader_steward"
                            : "$inn_household_none");

            // The founder is fixed, so the founder row carries no control at all.
            _raise.gameObject.SetActive(!entry.Founder);

            // The caption names what the button will do for this member's current title.
            string caption = entry.Rank == SettlementRoster.Title.None
                ? "$inn_household_raise"
                : !_canSteward
                    ? "$inn_household_lower"
                    : entry.Rank == SettlementRoster.Title.Leader
                        ? "$inn_household_make_steward"
                        : entry.Rank == SettlementRoster.Title.LeaderAndSteward
                            ? "$inn_household_lower_leader"
                            : "$inn_household_lower_steward";
            InnangardGui.Say(_raise, caption);

            // Non-founders see the control dimmed, not hidden.
            InnangardGui.Usable(_raise, founder);
        }
    }
}
