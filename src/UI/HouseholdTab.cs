/*
 * Builds a roster of players with title buttons and fills it from two sources: the players now
 * connected, and the title list read from the stone's network object. `Build` must run first,
 * because `Refresh` writes into the notes, header and row pool that `Build` creates. `Refresh`
 * gathers and sorts the entries, then points one pooled row at each entry. A row keeps its entry's
 * ids and held titles, so a later button press can send the whole new set of titles to the stone
 * as a request.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// The stone's household roster, opened for choosing titles. Two titles: the leader and
    /// the steward. Only the stone's founder may change them, and a steward may only be made
    /// of someone who belongs to the stone's clan. The server grants every change; this tab
    /// only asks.
    /// </summary>
    internal sealed class HouseholdTab : IPanelTab
    {
        /// <summary>
        /// One roster line's data; `Founder` marks the stone's owner, whose row shows no title
        /// buttons.
        /// </summary>
        private sealed class Entry
        {
            internal long PlayerId;
            internal string Name = string.Empty;
            /// <summary>
            /// Used as bit flags: `Leader` and `Steward` are tested with `&amp;` and toggled with
            /// `^`, so one player may hold both.
            /// </summary>
            internal SettlementRoster.Title Rank;
            internal bool Founder;
        }

        private const float RankWidth = 120f;
        private const float ButtonWidth = 110f;

        /// <summary>
        /// Rebuilt by `Gather` on every refresh; entry i is drawn by pooled row i.
        /// </summary>
        private readonly List<Entry> _shown = new List<Entry>();
        private Text _note;
        private Text _nobody;
        private RowPool<Row> _rows;
        private RowWidget _heads;

        public string LabelKey => "$inn_household_tab";
        public bool Available => true;

        public void Build(RectTransform body)
        {
            _shown.Clear();

            var stack = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);
            _note = InnangardGui.Note(stack, Localization.instance.Localize("$inn_household_desc"));
            _nobody = InnangardGui.Note(stack, Localization.instance.Localize("$inn_household_nobody"));

            // Grows with the panel instead of taking a fixed height, so a roster that will not
            // fit scrolls rather than being clipped.
            var area = InnangardGui.Stack(stack, 0f, false, TextAnchor.UpperLeft, true);
            var areaSize = area.gameObject.AddComponent<LayoutElement>();
            areaSize.flexibleWidth = 1f;
            areaSize.flexibleHeight = 1f;
            areaSize.minWidth = 0f;
            areaSize.preferredWidth = 0f;

            var band = InnangardGui.Scroller(area, 4f);

            // The blank of `RankWidth` matches the rank column in each row, so the two head labels
            // sit over the two button columns.
            _heads = InnangardGui.Row(band, "$inn_household_player_head", 24f);
            _heads.Label.color = InnangardGui.Muted;
            _heads.Space(RankWidth);
            Head(_heads, "$inn_household_leader");
            Head(_heads, "$inn_household_steward");

            var rows = InnangardGui.Stack(band, 4f, false, TextAnchor.UpperLeft, true);

            // The pool makes rows with `Row.Make` as they are needed and hides spare ones through
            // their root object.
            _rows = new RowPool<Row>(rows, Row.Make, row => row.Root.gameObject);
        }

        private static void Head(RowWidget heads, string key)
        {
            var label = heads.Value(ButtonWidth, 13, TextAnchor.MiddleCenter);
            label.text = Localization.instance.Localize(key);
        }

        public void Opened(Frithstone frithstone)
        {
            Refresh(frithstone);
        }

        public void Refresh(Frithstone frithstone)
        {
            // With no stone the rows keep whatever the last refresh drew.
            if (frithstone == null)
            {
                return;
            }

            var me = Player.m_localPlayer;
            // 0 means no local player, and then `founder` is false, so every title button is drawn
            // unusable.
            var who = me != null ? me.GetPlayerID() : 0L;
            var founder = who != 0L && who == frithstone.OwnerId;

            Gather(frithstone);

            _note.text = Localization.instance.Localize(
                founder ? "$inn_household_desc" : "$inn_household_not_founder");

            // The "nobody" note shows when the list holds only the founder, or no one; the header
            // hides only when the list is empty.
            var havePeople = _shown.Exists(entry => !entry.Founder);
            _nobody.gameObject.SetActive(!havePeople);
            _heads.Root.gameObject.SetActive(_shown.Count > 0);

            for (var i = 0; i < _shown.Count; i++)
            {
                _rows.At(i).Show(_shown[i], founder, frithstone, who);
            }

            // For example, 5 rows drawn before and 3 entries now: rows 3 and 4 are hidden.
            _rows.HideFrom(_shown.Count);
        }

        /// <summary>
        /// Connected players first, then everyone the roster still holds a title for who has
        /// since logged off, so a title held by someone offline can still be seen and taken back.
        /// </summary>
        private void Gather(Frithstone frithstone)
        {
            _shown.Clear();

            var net = frithstone.Net;
            // Without a valid network object the title list is empty, so only connected players
            // appear, each without a title.
            var zdo = net != null && net.IsValid() ? net.GetZDO() : null;
            var titled = zdo != null ? SettlementRoster.Read(zdo) : new List<SettlementRoster.Member>();

            if (ZNet.instance != null)
            {
                foreach (var peer in ZNet.instance.GetPlayerList())
                {
                    var id = PlayerIdOf(peer);
                    // An id of 0 means the peer's character could not be resolved, so that peer is
                    // left out.
                    if (id == 0L)
                    {
                        continue;
                    }

                    _shown.Add(new Entry
                    {
                        PlayerId = id,
                        Name = peer.m_name,
                        Rank = Rank(titled, id),
                        Founder = id == frithstone.OwnerId,
                    });
                }
            }

            foreach (var member in titled)
            {
                // Skips members already listed as connected, so each player id appears once;
                // offline entries are never marked as founder.
                if (_shown.Exists(entry => entry.PlayerId == member.PlayerId))
                {
                    continue;
                }

                _shown.Add(new Entry
                {
                    PlayerId = member.PlayerId,
                    Name = member.Name,
                    Rank = member.Rank,
                    Founder = false,
                });
            }

            // Order: the founder first, then by descending `Title` value, then by name.
            _shown.Sort((one, other) =>
            {
                if (one.Founder != other.Founder)
                {
                    return one.Founder ? -1 : 1;
                }

                // Higher titles first, titleless people last; inside each group by name.
                if (one.Rank != other.Rank)
                {
                    return other.Rank.CompareTo(one.Rank);
                }

                // The name tie-break ignores case, so "astrid" and "Astrid" compare as equal.
                return string.Compare(one.Name, other.Name, StringComparison.OrdinalIgnoreCase);
            });
        }

        private static long PlayerIdOf(ZNet.PlayerInfo peer)
        {
            var me = Player.m_localPlayer;
            // The local player's id is read directly; other players' ids come from the player id
            // stored on their character's ZDO.
            if (me != null && me.GetZDOID() == peer.m_characterID)
            {
                return me.GetPlayerID();
            }

            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            // Returns 0 when the ZDO manager is missing or the character's ZDO is not known
            // locally.
            return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        private static SettlementRoster.Title Rank(List<SettlementRoster.Member> titled, long who)
        {
            foreach (var member in titled)
            {
                if (member.PlayerId == who)
                {
                    return member.Rank;
                }
            }

            // A player with no matching roster member holds no title.
            return SettlementRoster.Title.None;
        }

        /// <summary>
        /// One roster line, laid out and wired once and re-pointed at a new entry on every
        /// refresh.
        /// </summary>
        private sealed class Row
        {
            /// <summary>
            /// `Show` sets these fields and `Flip` reads them when a button is pressed.
            /// </summary>
            internal RectTransform Root;
            private Text _name;
            private Text _rank;
            private Button _leader;
            private Button _steward;
            private long _who;
            private Frithstone _stone;
            private long _asker;
            private SettlementRoster.Title _held;
            private bool _canSteward;

            internal static Row Make(RectTransform parent)
            {
                var row = new Row();

                var parts = InnangardGui.Row(parent, string.Empty, 32f);
                row.Root = parts.Root;
                row._name = parts.Label;
                row._rank = parts.Value(RankWidth, 16, TextAnchor.MiddleRight);
                // The lambdas capture the row, not an entry, so a press acts on whatever entry
                // `Show` last pointed the row at.
                row._leader = parts.Button("$inn_household_leader", ButtonWidth, () => row.Flip(SettlementRoster.Title.Leader));
                row._steward = parts.Button("$inn_household_steward", ButtonWidth, () => row.Flip(SettlementRoster.Title.Steward));

                return row;
            }

            private void Flip(SettlementRoster.Title title)
            {
                if (_stone == null || _asker == 0L || _who == 0L)
                {
                    return;
                }

                // This blocks only the granting of a stewardship; removing one that is already
                // held passes, because that bit is set in `_held`.
                if (title == SettlementRoster.Title.Steward && !_canSteward && (_held & title) == 0)
                {
                    // Unreachable from the UI — the button is locked in that case — but the
                    // server would refuse it all the same, so refuse it before the send does.
                    return;
                }

                // XOR toggles only the pressed title. For example, held `Leader` plus a press on
                // `Steward` gives `Leader|Steward`; pressing `Leader` again from `Leader` gives
                // `None`.
                var next = _held ^ title;
                if (!_canSteward)
                {
                    // For a non-member the `Steward` bit is dropped from any request. For example,
                    // held `Leader|Steward` plus a press on `Leader` gives `Steward`, and then
                    // `None`.
                    next &= ~SettlementRoster.Title.Steward;
                }

                // Sends the complete new set of titles, not a change; the name passed is the
                // displayed text, which may be the id digits.
                _stone.RequestTitle(_asker, _who, next, _name.text);
            }

            internal void Show(Entry entry, bool founder, Frithstone stone, long asker)
            {
                _who = entry.PlayerId;
                _stone = stone;
                _asker = asker;
                _held = entry.Rank;
                // Checks whether the player belongs to the clan recorded on the stone's clan data.
                _canSteward = stone != null && ClanRoster.IsMember(stone.ClanDataZdo, entry.PlayerId);

                // An empty name falls back to the numeric player id.
                _name.text = entry.Name.Length > 0 ? entry.Name : entry.PlayerId.ToString();

                _rank.text = entry.Founder
                    ? Localization.instance.Localize("$inn_household_founder")
                    : string.Empty;

                _leader.gameObject.SetActive(!entry.Founder);
                _steward.gameObject.SetActive(!entry.Founder);

                var holdsLeader = (entry.Rank & SettlementRoster.Title.Leader) != 0;
                var holdsSteward = (entry.Rank & SettlementRoster.Title.Steward) != 0;

                InnangardGui.Chosen(_leader, holdsLeader);
                InnangardGui.Chosen(_steward, holdsSteward);

                // Only the founder can change the leader title, for any non-founder row.
                InnangardGui.Usable(_leader, founder);

                // The founder can always take a stewardship back, but can only give one to a
                // member of the stone's clan.
                InnangardGui.Usable(_steward, founder && (_canSteward || holdsSteward));

                InnangardGui.Hint(_leader, founder ? null : "$inn_household_not_founder");
                InnangardGui.Hint(
                    _steward,
                    !founder ? "$inn_household_not_founder" : (_canSteward || holdsSteward) ? null : "$inn_household_steward_clan_only");
            }
        }
    }
}
