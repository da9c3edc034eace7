/*
 * Shows clan defense calls for the settlement behind a frithstone. It lets the local player raise
 * or end their own settlement's call, and it lists active calls from the stone's own clan root and
 * allied roots, each with a join button. Build creates the widgets once. Opened and Refresh
 * rebuild everything from ZDO and registry data, and clicks go to RequestClanDefenseCall with 0 or
 * 2 for the own-settlement button and 1 for joining.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    internal sealed class ClanDefenseTab : IPanelTab
    {
        private Text _heading;
        private Text _note;
        private Text _when;
        private Text _empty;
        private Button _request;
        private RowPool<Row> _rows;
        /// <summary>
        /// Refill buffer cleared on each Refresh; entry i is drawn by pooled row i.
        /// </summary>
        private readonly List<Entry> _shown = new List<Entry>();

        public string LabelKey => "$inn_clan_defense_tab";
        public bool Available => true;

        /// <summary>
        /// Must run before Opened or Refresh, which use these widgets without null checks.
        /// </summary>
        public void Build(RectTransform body)
        {
            RectTransform content = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);
            _heading = InnangardGui.Title(content, string.Empty);
            _note = InnangardGui.Note(content, string.Empty);
            _request = InnangardGui.Press(content, Localization.instance.Localize("$inn_clan_defense_request"), 220f, 30f, Request);
            _when = InnangardGui.Note(content, string.Empty);
            _empty = InnangardGui.Note(content, string.Empty);
            RectTransform list = InnangardGui.Stack(content, 0f, false, TextAnchor.UpperLeft, true);
            var layout = list.gameObject.AddComponent<LayoutElement>();
            // Zero preferred width with flexible sizing lets the list take the remaining space
            // instead of sizing to its rows.
            layout.flexibleWidth = 1f; layout.flexibleHeight = 1f; layout.minWidth = 0f; layout.preferredWidth = 0f;
            _rows = new RowPool<Row>(
                InnangardGui.Scroller(list, 4f),
                Row.Make,
                row => row.Root.gameObject);
        }

        public void Opened(Frithstone stone) => Refresh(stone);

        /// <summary>
        /// Recomputes the request button, hint text and call list from current data; the Frithstone
        /// argument is only read.
        /// </summary>
        public void Refresh(Frithstone stone)
        {
            if (stone == null) return;
            ZDO clanZdo = stone.ClanDataZdo;
            // Without clan data only the heading stays visible, and every pooled row is hidden
            // from index 0.
            if (!ClanRoster.Exists(clanZdo))
            {
                _heading.text = Localization.instance.Localize("$inn_clan_defense_unavailable");
                _heading.gameObject.SetActive(true);
                _note.text = string.Empty;
                _request.gameObject.SetActive(false);
                _when.gameObject.SetActive(false);
                _empty.gameObject.SetActive(false);
                _rows.HideFrom(0);
                return;
            }

            _heading.gameObject.SetActive(false);
            Player player = Player.m_localPlayer;
            // Zero means no local player, which makes manages false and disables every join
            // button.
            long actor = player != null ? player.GetPlayerID() : 0L;
            ZDO settlement = stone.Net != null && stone.Net.IsValid() ? stone.Net.GetZDO() : null;
            string code = Innangard.Trade.SettlementCode.Of(settlement);
            ClanRoster.DefenseCall own = ClanRoster.DefenseCallOf(clanZdo, code);
            SettlementRoster.Title actorTitle = SettlementRoster.TitleOf(settlement, actor);
            // Any one of these is enough: owning the stone, a leader or steward title, being the
            // clan founder, or a rank whose permissions include DefendSettlements.
            bool manages = actor != 0L && (actor == stone.OwnerId
                || (actorTitle & SettlementRoster.Title.LeaderAndSteward) != 0
                || actor == ClanRoster.FounderOf(clanZdo)
                || (ClanRoster.PermissionsFor(ClanRoster.RankOf(clanZdo, actor)) & ClanRoster.Permission.DefendSettlements) != 0);
            bool attacked = stone.Alarm.Raid || stone.Alarm.UnderAttack || stone.Alarm.Alert;
            // The request button is shown only for a settlement code of exactly 12 characters.
            bool coded = code.Length == 12;
            _request.gameObject.SetActive(coded);
            // The caller or the founder can always end an existing call. A new call needs manage
            // rights, an active raid, attack or alert flag, and no current call.
            bool end = own != null && (own.CallerId == actor || actor == ClanRoster.FounderOf(clanZdo));
            bool canRequest = end || (manages && attacked && own == null);
            InnangardGui.Say(_request, end ? "$inn_clan_defense_end" : "$inn_clan_defense_request");
            InnangardGui.Usable(_request, canRequest);
            // A hint appears only when the button is visible but unusable: "already" if a call
            // exists, otherwise the explanation of when a call can be made.
            string when = canRequest || !coded ? null
                : own != null ? "$inn_clan_defense_already" : "$inn_clan_defense_when";
            _when.text = when != null ? Localization.instance.Localize(when) : string.Empty;
            _when.gameObject.SetActive(when != null);
            _note.text = Localization.instance.Localize("$inn_clan_defense_desc");

            _shown.Clear();
            // Keeps the first record met for each non-empty settlement code, in All() order.
            var newest = new Dictionary<string, FrithstoneRegistry.Record>();
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                if (record.SettlementCode.Length > 0 && !newest.ContainsKey(record.SettlementCode)) newest[record.SettlementCode] = record;
            }
            // Every registry record is tried as a clan root. It is skipped unless its ZDO is
            // loaded, valid, holds clan data and has the clan id the record stores.
            foreach (FrithstoneRegistry.Record rootRecord in FrithstoneRegistry.All())
            {
                ZDO root = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(rootRecord.Id) : null;
                if (root == null || !root.IsValid() || !ClanRoster.Exists(root) || ClanRoster.IdOf(root) != rootRecord.ClanRecordId) continue;
                // Only the stone's own root or roots allied with the stone's clan contribute
                // calls.
                if (rootRecord.Id != stone.ClanRootId && !ClanNetwork.IsAlliedWith(root, ClanRoster.IdOf(clanZdo))) continue;
                foreach (ClanRoster.DefenseCall call in ClanRoster.DefenseCalls(root))
                {
                    newest.TryGetValue(call.SettlementCode, out FrithstoneRegistry.Record record);
                    // A call is listed only when its settlement's record resolves to a settlement
                    // whose clan id matches this root's clan.
                    if (record == null || ClanRoster.SettlementClanIdOf(ZDOMan.instance.GetZDO(record.Id)) != rootRecord.ClanRecordId) continue;
                    _shown.Add(new Entry
                    {
                        Code = call.SettlementCode,
                        Name = record.Name,
                        ClanName = ClanRoster.NameOf(root),
                        SettlementId = record.Id,
                        RootId = rootRecord.Id,
                        ExpiresAt = call.ExpiresAt,
                        Responders = call.Responders.Count,
                        Responded = call.Responders.Contains(actor)
                    });
                }
            }
            _empty.text = Localization.instance.Localize(_shown.Count == 0 ? "$inn_clan_defense_empty" : string.Empty);
            _empty.gameObject.SetActive(_shown.Count == 0);
            // Rows are reused by index, and HideFrom hides rows left over from a longer earlier
            // list.
            for (int i = 0; i < _shown.Count; i++) _rows.At(i).Show(_shown[i], stone, actor);
            _rows.HideFrom(_shown.Count);
        }

        /// <summary>
        /// Reads the open stone at click time and looks up its current call again, so it sends 2
        /// when a call exists and 0 otherwise. Whether the click is allowed was settled earlier by
        /// Usable in Refresh.
        /// </summary>
        private void Request()
        {
            Player player = Player.m_localPlayer;
            Frithstone stone = InnangardGui.OpenFor;
            if (stone == null || player == null) return;
            ClanRoster.DefenseCall own = ClanRoster.DefenseCallOf(stone.ClanDataZdo,
                Innangard.Trade.SettlementCode.Of(stone.Net != null && stone.Net.IsValid() ? stone.Net.GetZDO() : null));
            stone.RequestClanDefenseCall(player.GetPlayerID(), stone.PersistentId, own != null ? 2 : 0);
        }

        /// <summary>
        /// Snapshot of one listed call, taken during Refresh and held by its row until the next
        /// Refresh.
        /// </summary>
        private sealed class Entry
        {
            internal string Code = string.Empty, Name = string.Empty, ClanName = string.Empty;
            internal ZDOID SettlementId, RootId; internal int Responders; internal bool Responded; internal long ExpiresAt;
        }

        private sealed class Row
        {
            internal RectTransform Root;
            private Text _name, _call, _count;
            private Button _join;
            private Entry _entry;
            private Frithstone _stone;
            private long _actor;

            /// <summary>
            /// Builds a row with the name label, right-aligned value columns of widths 220 and 100,
            /// and a join button wired to Join.
            /// </summary>
            internal static Row Make(RectTransform parent)
            {
                var row = new Row();
                RowWidget widget = InnangardGui.Row(parent, string.Empty, 34f);
                row.Root = widget.Root; row._name = widget.Label;
                row._call = widget.Value(220f, 16, TextAnchor.MiddleRight); row._count = widget.Value(100f, 16, TextAnchor.MiddleRight);
                row._join = widget.Button("$inn_clan_defense_join", 150f, row.Join);
                return row;
            }

            /// <summary>
            /// Keeps the entry, stone and actor so that Join can act on the row's last shown call.
            /// </summary>
            internal void Show(Entry entry, Frithstone stone, long actor)
            {
                _entry = entry; _stone = stone; _actor = actor;
                _name.text = string.IsNullOrWhiteSpace(entry.Name) ? Localization.instance.Localize("$inn_clan_diplomacy_unnamed_village") : entry.Name;
                long remainingTicks = entry.ExpiresAt - System.DateTime.UtcNow.Ticks;
                // Example: 90 seconds left is 900,000,000 ticks, which gives 1.5 minutes, rounded
                // up to 2. An expired call gives a negative value and is clamped to 1.
                int remainingMinutes = Mathf.Max(1, Mathf.CeilToInt((float)(remainingTicks / (double)TimeSpan.TicksPerMinute)));
                _call.text = string.Format(Localization.instance.Localize("$inn_clan_defense_call_value"), entry.ClanName, remainingMinutes);
                _count.text = string.Format(Localization.instance.Localize("$inn_clan_defense_count"), entry.Responders);
                _join.gameObject.SetActive(true);
                InnangardGui.Say(_join, entry.Responded ? "$inn_clan_defense_joined" : "$inn_clan_defense_join");
                ZDO root = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(entry.RootId) : null;
                // Needs a local player, clan permission to join on the root ZDO, and no earlier
                // response from this player.
                InnangardGui.Usable(_join, actor != 0L && ClanNetwork.CanJoinDefenseCall(root, actor) && !entry.Responded);
            }

            private void Join()
            {
                // Repeats the button's conditions so that a stale or unset row sends nothing, then
                // sends 1 with both the root and settlement ids.
                if (_entry == null || _stone == null || _actor == 0L || _entry.Responded) return;
                _stone.RequestClanDefenseCall(_actor, _entry.RootId, _entry.SettlementId, 1);
            }
        }
    }
}
