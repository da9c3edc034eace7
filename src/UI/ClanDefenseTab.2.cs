/*
 * Lists open defense calls that the local player's clan and its allies have raised for their
 * settlements, and lets the player raise or end a call for the open stone's settlement or join
 * another clan's call. Build lays out a heading, a note, a request button and a pooled scrolling
 * list. Opened and Refresh rebuild all of it from the stone's clan data and the Frithstone
 * registry each time. Refresh fills the _shown entries, and each pooled Row caches its entry,
 * stone and actor so its join button can send a request later without another lookup. All changes
 * go out as requests on the stone, so the tab itself writes no roster state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Innangard.Trade;

namespace Innangard.UI
{
    internal sealed class ClanDefenseTab : IPanelTab
    {
        private Text _heading;
        private Text _note;
        private Text _empty;
        private Button _request;
        private RowPool<Row> _rows;
        /// <summary>
        /// Entries from the last Refresh, in display order; pooled row i draws entry i.
        /// </summary>
        private readonly List<Entry> _shown = new List<Entry>();
        public string LabelKey { get { return "$inn_clan_defense_tab"; } }
        public bool Available { get { return true; } }

        public void Build(RectTransform body)
        {
            RectTransform stack = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);
            _heading = InnangardGui.Note(stack, string.Empty);
            _note = InnangardGui.Note(stack, string.Empty);
            _request = InnangardGui.Press(stack, "$inn_clan_defense_request", 220f, 30f, Request);
            _empty = InnangardGui.Note(stack, string.Empty);
            // With zero preferred width and flexible width and height, the list takes the stack's
            // leftover space instead of sizing itself to its rows.
            RectTransform clip = InnangardGui.Stack(stack, 0f, false, TextAnchor.UpperLeft, true);
            LayoutElement element = clip.gameObject.AddComponent<LayoutElement>();
            element.flexibleWidth = 1f; element.flexibleHeight = 1f; element.minWidth = 0f; element.preferredWidth = 0f;
            // Row.Make creates rows on demand and the pool reuses them; the lambda gives the pool
            // the game object it shows or hides.
            _rows = new RowPool<Row>(InnangardGui.Scroller(clip, 4f), Row.Make, row => row.Root.gameObject);
        }

        public void Opened(Frithstone stone) { Refresh(stone); }

        public void Refresh(Frithstone stone)
        {
            // Without a stone the tab keeps whatever it last showed.
            if (stone == null) return;
            ZDO zdo = stone.ClanDataZdo;
            // When the stone has no clan, only the unavailable heading is shown, and the request
            // button and all rows are hidden.
            if (!ClanRoster.Exists(zdo))
            {
                _heading.text = Localization.instance.Localize("$inn_clan_defense_unavailable");
                _note.text = string.Empty; _request.gameObject.SetActive(false);
                _rows.HideFrom(0); return;
            }
            Player player = Player.m_localPlayer;
            // Actor 0 stands for no local player, which keeps canCall false and every row's join
            // button disabled.
            long actor = player != null ? player.GetPlayerID() : 0L;
            ZDO settlementZdo = stone.Net != null && stone.Net.IsValid() ? stone.Net.GetZDO() : null;
            string settlementCode = SettlementCode.Of(settlementZdo);
            ClanRoster.DefenseCall call = ClanRoster.DefenseCallOf(zdo, settlementCode);
            SettlementRoster.Title title = SettlementRoster.TitleOf(settlementZdo, actor);
            // A player may raise a call as the stone owner, through any title in LeaderAndSteward
            // on the settlement, as clan founder, or through a rank whose permissions include
            // DefendSettlements.
            bool canCall = actor != 0L && (actor == stone.OwnerId || (title & SettlementRoster.Title.LeaderAndSteward) != 0 ||
                actor == ClanRoster.FounderOf(zdo) || (ClanRoster.PermissionsFor(ClanRoster.RankOf(zdo, actor)) & ClanRoster.Permission.DefendSettlements) != 0);
            // Any one of the three alarm flags counts as an attack.
            bool underAttack = stone.Alarm.Raid || stone.Alarm.UnderAttack || stone.Alarm.Alert;
            // The button appears only when the settlement code is exactly 12 characters long.
            _request.gameObject.SetActive(settlementCode.Length == 12);
            // The caller or the founder can end an existing call, and the button then shows the
            // end label and is usable whatever the alarm state. Raising a new call needs
            // permission, an attack and no call already open for this settlement.
            bool canEnd = call != null && (call.CallerId == actor || actor == ClanRoster.FounderOf(zdo));
            InnangardGui.Say(_request, canEnd ? "$inn_clan_defense_end" : "$inn_clan_defense_request");
            InnangardGui.Usable(_request, canEnd || (canCall && underAttack && call == null));
            _heading.text = Localization.instance.Localize("$inn_clan_defense_heading");
            _note.text = Localization.instance.Localize("$inn_clan_defense_desc");
            _shown.Clear();
            // Maps each settlement code to the first registry record that holds it, so later
            // records with the same code are ignored; records without a code are skipped.
            Dictionary<string, FrithstoneRegistry.Record> settlements = new Dictionary<string, FrithstoneRegistry.Record>();
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                if (record.SettlementCode.Length > 0 && !settlements.ContainsKey(record.SettlementCode)) settlements[record.SettlementCode] = record;
            // A registry record counts as a clan root only if its ZDO is live, holds a clan, and
            // that clan's id matches the record's clan id.
            foreach (FrithstoneRegistry.Record root in FrithstoneRegistry.All())
            {
                ZDO rootZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(root.Id) : null;
                if (rootZdo == null || !rootZdo.IsValid() || !ClanRoster.Exists(rootZdo) || ClanRoster.IdOf(rootZdo) != root.ClanRecordId) continue;
                // Calls come only from this stone's own clan root and from roots of clans allied
                // with this clan.
                if (root.Id != stone.ClanRootId && !ClanNetwork.IsAlliedWith(rootZdo, ClanRoster.IdOf(zdo))) continue;
                foreach (ClanRoster.DefenseCall targetCall in ClanRoster.DefenseCalls(rootZdo))
                {
                    FrithstoneRegistry.Record settlement; settlements.TryGetValue(targetCall.SettlementCode, out settlement);
                    // A call is listed only when its settlement is in the registry and still
                    // belongs to the clan of the root that holds the call.
                    if (settlement == null || ClanRoster.SettlementClanIdOf(ZDOMan.instance.GetZDO(settlement.Id)) != root.ClanRecordId) continue;
                    // Responders keeps only a count; Responded says whether the local player is
                    // among the responders, which sets the join label and whether the button is
                    // usable.
                    _shown.Add(new Entry { Code = targetCall.SettlementCode, Name = settlement.Name, SettlementId = settlement.Id, RootId = root.Id, Responders = targetCall.Responders.Count, Responded = targetCall.Responders.Contains(actor) });
                }
            }
            _empty.text = Localization.instance.Localize(_shown.Count == 0 ? "$inn_clan_defense_empty" : string.Empty);
            _empty.gameObject.SetActive(_shown.Count == 0);
            // Rows past the entry count are hidden, not destroyed, so they can be reused on the
            // next refresh.
            for (int i = 0; i < _shown.Count; i++) _rows.At(i).Show(_shown[i], stone, actor);
            _rows.HideFrom(_shown.Count);
        }

        private void Request()
        {
            // Reads the stone the panel is open for at click time, not the one passed to Refresh.
            Player player = Player.m_localPlayer; Frithstone stone = InnangardGui.OpenFor;
            if (stone == null || player == null) return;
            string code = SettlementCode.Of(stone.Net != null && stone.Net.IsValid() ? stone.Net.GetZDO() : null);
            ClanRoster.DefenseCall existing = ClanRoster.DefenseCallOf(stone.ClanDataZdo, code);
            // Sends 2 when a call already exists for this settlement and 0 otherwise; this handler
            // never sends the value 1 that Row.Join uses.
            stone.RequestClanDefenseCall(player.GetPlayerID(), stone.PersistentId, existing != null ? 2 : 0);
        }

        private sealed class Entry
        {
            internal string Code = string.Empty, Name = string.Empty;
            internal ZDOID SettlementId, RootId;
            internal int Responders;
            internal bool Responded;
        }
        private sealed class Row
        {
            internal RectTransform Root;
            private Text _name, _count; private Button _join;
            private Entry _entry; private Frithstone _stone; private long _actor;
            /// <summary>
            /// Builds one pooled row: a name label, a right-aligned responder count 100 wide, and a
            /// join button bound to this row's Join.
            /// </summary>
            internal static Row Make(RectTransform parent)
            {
                Row row = new Row(); RowWidget widget = InnangardGui.Row(parent, string.Empty, 34f);
                row.Root = widget.Root; row._name = widget.Label; row._count = widget.Value(100f, 16, TextAnchor.MiddleRight);
                row._join = widget.Button("$inn_clan_defense_join", 150f, row.Join); return row;
            }
            /// <summary>
            /// Caches the entry, stone and actor so Join acts on the values from the last Refresh.
            /// </summary>
            internal void Show(Entry entry, Frithstone stone, long actor)
            {
                _entry = entry; _stone = stone; _actor = actor;
                _name.text = entry.Name;
                _count.text = string.Format(Localization.instance.Localize("$inn_clan_defense_count"), entry.Responders);
                _join.gameObject.SetActive(true);
                InnangardGui.Say(_join, entry.Responded ? "$inn_clan_defense_joined" : "$inn_clan_defense_join");
                ZDO rootZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(entry.RootId) : null;
                // Join is usable only with a local player, when ClanNetwork lets this actor join
                // calls of the entry's root, and only until the player has responded.
                InnangardGui.Usable(_join, actor != 0L && ClanNetwork.CanJoinDefenseCall(rootZdo, actor) && !entry.Responded);
            }
            private void Join()
            {
                // Repeats the cached checks from Show, so a click on an unfilled row or on a call
                // already answered sends nothing.
                if (_entry == null || _stone == null || _actor == 0L || _entry.Responded) return;
                // Uses the four-argument request, which names the root and settlement of the
                // listed call rather than the open stone's own settlement.
                _stone.RequestClanDefenseCall(_actor, _entry.RootId, _entry.SettlementId, 1);
            }
        }
    }
}
