/*
 * Builds and refreshes a frithstone's standing page. BuildInto must run first: it makes every
 * text, the outpost card, a pooled list of crew rows and a fixed set of requirement lines, and
 * Refresh does nothing until it has. Refresh picks one of two views with Utangard.IsAt. At home it
 * shows the settlement tier out of four, the owner's outposts with their crews, and what the next
 * tier needs; at an outpost it shows the outpost's rank out of three. Requirement counts and the
 * crew list are rebuilt at most once a second, and Opened and the crew buttons force an immediate
 * rebuild. The static _open holds the frithstone last shown, and the button callbacks read it when
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// The settlement's standing: its level, what that level gives, what the next one asks for,
    /// and, abroad, the question of becoming an outpost and the crews that outposts can send home.
    internal sealed class TierTab
    {
        /// <summary>
        /// Upper bound on requirement lines; ShowChecks stops filling once all twelve are used, so
        /// any further requirements are not shown.
        /// </summary>
        private const int MostChecks = 12;
        private const float CrewButtonWidth = 120f;
        private const float AskButtonWidth = 220f;

        private Text _now;
        private Text _gives;
        private Text _sends;
        private Text _nextHead;
        private Text _nextGives;
        /// <summary>
        /// Time.time after which _counted is recounted. Setting it to zero makes the next Refresh
        /// recount at once.
        /// </summary>
        private float _nextCount;

        /// The outpost card: shown only where the question of becoming an outpost applies.
        private GameObject _outpost;
        /// <summary>
        /// The outpost card's texts and answer buttons, filled and toggled by ShowOutpost on every
        /// refresh.
        /// </summary>
        private Text _outpostState;
        private Text _outpostRule;
        private GameObject _ask;
        private Button _askYes;
        private Button _askNo;

        /// <summary>
        /// The crews card. It is hidden whenever no outposts are listed and always hidden in the
        /// outpost view.
        /// </summary>
        private GameObject _crews;
        private RowPool<CrewRow> _crewRows;
        /// <summary>
        /// Time.time after which ShowCrews rebuilds the list. Zero forces a rebuild on the next
        /// refresh.
        /// </summary>
        private float _nextCrews;

        /// <summary>
        /// Static, so every TierTab and the static AskYes and Answer share it. It may be null, and
        /// each callback checks for that before use.
        /// </summary>
        private static Frithstone _open;

        /// <summary>
        /// The requirement lines made by BuildInto, in display order; ShowChecks fills them from
        /// the front.
        /// </summary>
        private readonly List<Text> _checks = new List<Text>();

        /// One line per requirement of the next level. Counted again at most once a second so the
        /// walk is not done every frame.
        private List<SettlementTier.Check> _counted = new List<SettlementTier.Check>();

        /// <summary>
        /// Send and recall buttons per crew row, in the order rows were made. Index i belongs to
        /// crew row i and to _outposts[i].
        /// </summary>
        private readonly List<(Button, Button)> _crewButtons = new List<(Button, Button)>();
        /// <summary>
        /// Outposts in the order they are shown. SendTo and Recall index into it by slot, so it
        /// only matches the rows until ShowCrews rebuilds it.
        /// </summary>
        private readonly List<FrithstoneRegistry.Record> _outposts = new List<FrithstoneRegistry.Record>();

        /// <summary>
        /// Colours as "#RRGGBB" strings, ready to use in the rich-text colour tags written by Warn
        /// and Quiet.
        /// </summary>
        private static readonly string WarnHex = "#" + ColorUtility.ToHtmlStringRGB(InnangardGui.Warning);
        private static readonly string QuietHex = "#" + ColorUtility.ToHtmlStringRGB(InnangardGui.Muted);

        /// <summary>
        /// True only while the outpost question is shown and still unanswered (state 0).
        /// </summary>
        internal bool Asking { get; private set; }

        /// Lays the page into the panel's content column: what the settlement stands at, the outpost
        /// question, the crews, and what the next level asks for.
        internal void BuildInto(RectTransform column, Action<GameObject> help = null)
        {
            // Cleared so that building again does not keep widgets from an earlier build next to
            // the new ones.
            _checks.Clear();
            _crewButtons.Clear();

            RectTransform head = InnangardGui.Section(column, "$inn_tier_section");
            RectTransform current = InnangardGui.Card(head, 4f);
            _now = InnangardGui.Title(current, string.Empty);
            _gives = InnangardGui.Note(current, string.Empty);
            _sends = InnangardGui.Note(current, string.Empty);
            if (help != null) help(InnangardGui.Note(current, Localization.instance.Localize("$inn_tier_desc")).gameObject);

            // The offer to become an outpost (while it still qualifies) and, once it is, what it is.
            RectTransform outpost = InnangardGui.Card(head, 4f);
            _outpost = outpost.gameObject;
            InnangardGui.Title(outpost, Localization.instance.Localize("$inn_utangard_section"));
            _outpostState = InnangardGui.Note(outpost, string.Empty);
            _outpostRule = InnangardGui.Note(outpost, string.Empty);
            RowWidget answered = InnangardGui.Row(outpost);
            _ask = answered.Root.gameObject;
            _askYes = answered.Button("$inn_utangard_yes", AskButtonWidth, AskYes);
            // "No" passes _open as it is at click time, not the frithstone shown when the page was
            // built.
            _askNo = answered.Button("$inn_utangard_no", AskButtonWidth, () => Answer(_open, false));
            if (help != null) help(InnangardGui.Note(outpost, Localization.instance.Localize("$inn_utangard_desc")).gameObject);

            RectTransform crewsPage = InnangardGui.Card(head, 4f);
            _crews = crewsPage.gameObject;
            InnangardGui.Title(crewsPage, Localization.instance.Localize("$inn_crews_head")).color = InnangardGui.OutpostTitle;
            InnangardGui.Note(crewsPage, Localization.instance.Localize("$inn_crews_desc"));
            RectTransform crewColumn = InnangardGui.Stack(crewsPage, 2f);
            // The factory runs only when the pool needs a row it has not made yet. Each row's
            // buttons capture its slot, so a row always acts on the same index in _outposts.
            _crewRows = new RowPool<CrewRow>(crewColumn, parent =>
            {
                int slot = _crewRows.Count;
                RectTransform cell = InnangardGui.Stack(parent, 0f);
                RowWidget row = InnangardGui.Row(cell);
                Button send = row.Button("$inn_crew_send", CrewButtonWidth, () => SendTo(slot));
                Button recall = row.Button("$inn_crew_recall", CrewButtonWidth, () => Recall(slot));
                // Appended as rows are made. ShowCrews checks the index against this list's length
                // before using it.
                _crewButtons.Add((send, recall));
                Text crew = InnangardGui.Note(cell, string.Empty);
                // Smaller beige text with rich text on, so that Warn and Quiet colour tags in the
                // crew line are drawn rather than printed.
                crew.fontSize = 13;
                crew.color = GUIManager.Instance.ValheimBeige;
                crew.supportRichText = true;
                return new CrewRow { Root = cell.gameObject, Row = row, Crew = crew };
            }, row => row.Root);

            RectTransform next = InnangardGui.Card(head, 4f);
            _nextHead = InnangardGui.Title(next, string.Empty);
            _nextGives = InnangardGui.Note(next, string.Empty);
            // One per possible line. Only as many as the next level asks for are shown; the rest stay hidden.
            for (int i = 0; i < MostChecks; i++) _checks.Add(InnangardGui.Note(next, string.Empty));
        }

        private static string L(string key)
        {
            return Localization.instance.Localize(key);
        }

        /// <summary>
        /// State 0 means the question is still open, 1 means it is an outpost and 2 means it was
        /// turned down, going by the texts chosen below. The card appears only where a rule applies
        /// at the stone's position, outposts are enabled, and founding is allowed or the place is
        /// already an outpost.
        /// </summary>
        private void ShowOutpost(Frithstone frithstone, ZDO zdo)
        {
            _open = frithstone;
            int state = Utangard.StateOf(zdo);
            // With founding off, only places already in state 1 look up their rule. A state-0 or
            // state-2 place then gets a null rule and the card is hidden.
            Utangard.Rule rule = frithstone != null && Utangard.Enabled && (Utangard.Founding || state == 1)
                ? Utangard.RuleAt(frithstone.transform.position)
                : null;
            _outpost.SetActive(rule != null);
            Asking = rule != null && state == 0;
            if (rule == null) return;

            string biome = L(rule.BiomeKey);
            // Once the place is an outpost, the Yes/No row goes away. In state 2 only Yes stays,
            // so a refusal can still be changed.
            _ask.SetActive(state != 1);
            _askNo.gameObject.SetActive(state == 0);
            Player who = Player.m_localPlayer;
            // Only a player who can manage this frithstone may answer. Everyone else sees greyed
            // buttons with a hint.
            bool yours = frithstone != null && who != null && frithstone.CanManage(who.GetPlayerID());
            InnangardGui.Usable(_askYes, yours);
            InnangardGui.Hint(_askYes, yours ? null : "$inn_utangard_not_yours");
            InnangardGui.Usable(_askNo, yours);
            InnangardGui.Hint(_askNo, yours ? null : "$inn_utangard_not_yours");
            _outpostState.text = state switch
            {
                1 => string.Format(L("$inn_utangard_state_yes"), biome),
                2 => string.Format(L("$inn_utangard_state_no"), biome),
                _ => string.Format(L("$inn_utangard_state_ask"), biome),
            };
            // The requirement line is shown only for an outpost, and only while the
            // requirements-off setting is missing or false.
            bool onRule = state == 1 && (InnConfig.UtangardRequirementsOff == null || !InnConfig.UtangardRequirementsOff.Value);
            _outpostRule.gameObject.SetActive(onRule);
            if (onRule) _outpostRule.text = string.Format(L("$inn_utangard_rule"),
                L(SettlementTier.NameKey(rule.Tier)), rule.Level, L(rule.BossName));
        }

        /// The page for a place away from home: the outpost's own rank, its crews and trips, and
        /// what its next rank asks for.
        private void ShowOutpostRank(Frithstone frithstone, ZDO zdo)
        {
            int rank = UtangardRank.Of(zdo);
            string name = SettlementName.Of(frithstone);
            // Rank is shown out of three, the outpost's highest rank.
            _now.text = string.Format(L("$inn_tier_now"), name, L(UtangardRank.NameKey(rank)), rank, 3);
            string brings = string.Format(L("$inn_utangard_rank_crews"), UtangardCrew.CrewsAllowed(zdo), UtangardRank.TripsOf(zdo));
            int keeps = UtangardRank.HaulBonusPercent(rank);
            // The haul bonus leads the line only when it is above zero, joined to the crew and
            // trip counts by a middle dot.
            _gives.text = keeps > 0 ? string.Format(L("$inn_utangard_rank_haul"), keeps) + "  ·  " + brings : brings;
            // The settlement's sends line has no meaning in the outpost view.
            _sends.gameObject.SetActive(false);

            // Called after the rank texts so that _open and Asking also follow the outpost.
            ShowOutpost(frithstone, zdo);

            if (rank >= 3)
            {
                ShowTop();
                return;
            }
            // Throttle: _counted keeps the previous walk's results until a second has passed.
            if (Time.time >= _nextCount)
            {
                _nextCount = Time.time + 1f;
                _counted = UtangardRank.Needs(frithstone, rank + 1);
            }
            _nextHead.text = string.Format(L("$inn_tier_next"), L(UtangardRank.NameKey(rank + 1)));
            // The crew figure is rank+1 limited to 1..3. For rank 1 the next rank shows 2.
            _nextGives.text = string.Format(L("$inn_utangard_next_gives"), UtangardRank.HaulBonusPercent(rank + 1), Mathf.Clamp(rank + 1, 1, 3));
            _nextGives.gameObject.SetActive(true);
            ShowChecks(frithstone);
        }

        /// <summary>
        /// At the highest level there is nothing left to ask for, so every requirement line is
        /// hidden.
        /// </summary>
        private void ShowTop()
        {
            _nextHead.text = L("$inn_tier_top");
            _nextGives.gameObject.SetActive(false);
            foreach (Text check in _checks) check.gameObject.SetActive(false);
        }

        private void ShowChecks(Frithstone frithstone)
        {
            int shown = 0;
            foreach (SettlementTier.Check check in _counted)
            {
                if (shown >= _checks.Count) break;
                Text line = _checks[shown++];
                line.gameObject.SetActive(true);
                // Met checks show "+ " in the good colour, and unmet ones "- " in the warning
                // colour.
                line.text = (check.Met ? "+ " : "- ") + check.Text;
                line.color = check.Met ? InnangardGui.Good : InnangardGui.Warning;
            }
            for (int i = shown; i < _checks.Count; i++) _checks[i].gameObject.SetActive(false);
        }

        /// The settlement's own outposts and the crew each could send. Re-dealt about once a second.
        private void ShowCrews(Frithstone frithstone)
        {
            // Between rebuilds the rows keep what they last showed.
            if (Time.time < _nextCrews) return;
            _nextCrews = Time.time + 1f;
            _outposts.Clear();

            // With no local player, 0 is used as the owner to match.
            long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            FrithstoneRegistry.Record home = frithstone != null ? FrithstoneRegistry.Find(frithstone.PersistentId) : null;
            // Without a registry record for home, or with outposts disabled, the list stays empty
            // and the card is hidden.
            if (home != null && Utangard.Enabled)
            {
                foreach (FrithstoneRegistry.Record stone in FrithstoneRegistry.All())
                {
                    // Your own outposts, other than home.
                    if (stone.OwnerId != me || stone.Id == home.Id || !Utangard.Is(stone.Id)) continue;
                    _outposts.Add(stone);
                }
                // Near to far from home.
                _outposts.Sort((a, b) => Utils.DistanceXZ(a.Position, home.Position).CompareTo(Utils.DistanceXZ(b.Position, home.Position)));
            }

            _crews.SetActive(_outposts.Count > 0);
            for (int i = 0; i < _outposts.Count; i++)
            {
                CrewRow line = _crewRows.At(i);
                RowWidget row = line.Row;
                FrithstoneRegistry.Record there = _outposts[i];
                Utangard.Rule rule = Utangard.RuleAt(there.Position);
                // The row shows the crew present against the crews the outpost's ZDO allows. If no
                // ZDO manager exists, null is passed.
                int crewCount = UtangardCrew.CrewCount(there);
                int allowed = UtangardCrew.CrewsAllowed(ZDOMan.instance != null ? ZDOMan.instance.GetZDO(there.Id) : null);
                // Used only to enable Recall and its hint: above zero means someone from there can
                // be sent back.
                int there2 = UtangardCrew.FromThere(there, home.Id);
                // Plans the move from this outpost to home, the single destination given, and
                // keeps only the first plan.
                UtangardCrew.Plan plan = UtangardCrew.Plans(there, new[] { home }).FirstOrDefault();
                row.Say(string.Format(L("$inn_crews_row"), there.Name, rule != null ? L(rule.BiomeKey) : "?", crewCount, allowed, there2));

                string crew = plan != null ? CrewLine(plan) : string.Empty;
                line.Crew.text = crew;
                line.Crew.gameObject.SetActive(crew.Length > 0);

                // Guards against a row whose button pair is not in _crewButtons.
                if (i < _crewButtons.Count)
                {
                    (Button send, Button recall) = _crewButtons[i];
                    bool whole = plan != null && plan.Whole;
                    InnangardGui.Usable(send, whole);
                    // With no plan, or a plan needing nobody, the hint reads full. Otherwise it
                    // names what is missing.
                    InnangardGui.Hint(send, whole ? null : plan == null || plan.Needed == 0 ? "$inn_crew_full" : UtangardCrew.MissingLine(plan));
                    InnangardGui.Usable(recall, there2 > 0);
                    InnangardGui.Hint(recall, there2 > 0 ? null : "$inn_crew_none_there");
                }
            }
            // Hides pooled rows beyond the current outpost count, so rows left from a longer list
            // do not linger.
            _crewRows.HideFrom(_outposts.Count);
        }

        /// A crew's plan in one line: each kind with how many are there, then what feeding them
        /// takes, and whatever stands in the way.
        private static string CrewLine(UtangardCrew.Plan plan)
        {
            // Parts are joined by " · ". For example: "2× role 1/2 (warning): names · food line ·
            // limit warning".
            List<string> lines = new List<string>();
            foreach (UtangardCrew.Place place in plan.Places)
            {
                string label = place.Count + "× " + SettlerController.RoleLabel(place.Role);
                // A short place is painted in the warning colour, together with how many are on
                // hand out of how many are needed, and the reason if one is given.
                if (place.Short > 0)
                {
                    string have = place.Why != null
                        ? string.Format(L("$inn_crew_slot_have_why"), place.Have, place.Count, place.Why)
                        : string.Format(L("$inn_crew_slot_have"), place.Have, place.Count);
                    label = Warn(label + " " + have);
                }
                // Names that are known follow in the muted colour after a colon.
                if (place.Names.Count > 0) label += Quiet(": " + string.Join(", ", place.Names));
                lines.Add(label);
            }
            // When nobody is needed the food line is left out, and a muted "full" takes its place.
            if (plan.Needed == 0) lines.Add(Quiet(L("$inn_crew_full")));
            else
            {
                string food = UtangardCrew.FoodLine(plan);
                // The food line turns to the warning colour when the crew cannot be fed.
                lines.Add(plan.Fed ? food : Warn(food));
            }
            if (plan.OverLimit) lines.Add(Warn(L("$inn_crew_limit_short")));
            if (plan.Blocker != null) lines.Add(Warn(plan.Blocker));
            return string.Join(" · ", lines);
        }

        /// <summary>
        /// Warn and Quiet wrap text in Unity rich-text colour tags, which show as colours only
        /// where supportRichText is on.
        /// </summary>
        private static string Warn(string text) { return "<color=" + WarnHex + ">" + text + "</color>"; }
        private static string Quiet(string text) { return "<color=" + QuietHex + ">" + text + "</color>"; }

        private void SendTo(int slot)
        {
            // Home is looked up again from _open at click time.
            FrithstoneRegistry.Record home = _open != null ? FrithstoneRegistry.Find(_open.PersistentId) : null;
            // A slot past the current list is ignored, for example after the list has shrunk.
            if (home == null || slot >= _outposts.Count) return;
            UtangardCrew.Plan plan = UtangardCrew.Plans(_outposts[slot], new[] { home }).FirstOrDefault();
            bool whole = plan != null && plan.Whole;
            // The plan is rebuilt only to style the notice: the second argument is true when the
            // plan is not whole. CallFrom is called either way.
            InnangardGui.Notice(UtangardCrew.CallFrom(_outposts[slot], home), !whole);
            // Forces the crew list to be rebuilt on the next refresh so the move shows at once.
            _nextCrews = 0f;
        }

        private void Recall(int slot)
        {
            FrithstoneRegistry.Record home = _open != null ? FrithstoneRegistry.Find(_open.PersistentId) : null;
            if (home == null || slot >= _outposts.Count) return;
            InnangardGui.Notice(UtangardCrew.SendHome(_outposts[slot], home));
            _nextCrews = 0f;
        }

        private static void AskYes()
        {
            // The stone is captured now, so the confirm callback answers for it even if _open
            // changes before confirming.
            Frithstone stone = _open;
            if (stone == null) return;
            Utangard.Rule rule = Utangard.RuleAt(stone.transform.position);
            InnangardGui.Confirm(string.Format(L("$inn_utangard_confirm"), SettlementName.Of(stone), rule != null ? L(rule.BiomeKey) : string.Empty),
                "$inn_utangard_confirm_yes", () => Answer(stone, true));
        }

        private static void Answer(Frithstone stone, bool yes)
        {
            // When Decide fails, the player is asked to try again and nothing else is said.
            if (!Utangard.Decide(stone, yes))
            {
                InnangardGui.Notice("$inn_utangard_try_again", true);
                return;
            }
            // Only a "yes" gets a notice. It falls back to the general outpost label when no rule
            // matches the position.
            if (yes)
            {
                Utangard.Rule rule = Utangard.RuleAt(stone.transform.position);
                InnangardGui.Notice(string.Format(L("$inn_utangard_became"), SettlementName.Of(stone),
                    rule != null ? L(rule.BiomeKey) : L("$inn_utangard_label")));
            }
        }

        /// Tells a leader of a frithstone whose question is still open that it can become an outpost,
        /// once per frithstone.
        internal static void Remind(Frithstone stone)
        {
            Player who = Player.m_localPlayer;
            ZDO zdo = stone != null ? stone.LedgerZdo : null;
            // Reminds only when there is a local player and a ledger ZDO, founding is on, the
            // question is open (state 0), and the player can manage the stone.
            if (zdo == null || who == null || !Utangard.Founding || Utangard.StateOf(zdo) != 0
                || !stone.CanManage(who.GetPlayerID())) return;
            Utangard.Rule rule = Utangard.RuleAt(stone.transform.position);
            // The rule check comes before Add, so a stone with no rule is not marked. Add returns
            // false for a stone already marked, which keeps later calls quiet.
            if (rule == null || !Reminded.Add(stone.PersistentId)) return;
            InnangardGui.Notice(string.Format(L("$inn_utangard_question"), SettlementName.Of(stone), L(rule.BiomeKey)));
        }

        /// Frithstones already reminded about, so each is asked about once.
        private static readonly HashSet<ZDOID> Reminded = new HashSet<ZDOID>();

        /// Opening counts everything again at once rather than waiting for the next second.
        internal void Opened(Frithstone frithstone) { _nextCount = 0f; _nextCrews = 0f; Refresh(frithstone); }

        internal void Refresh(Frithstone frithstone)
        {
            // Until BuildInto has run there are no widgets to fill.
            if (_now == null) return;
            ZDO zdo = frithstone != null ? frithstone.LedgerZdo : null;
            // Away from home the page is about the outpost's own rank, not the settlement's.
            if (Utangard.IsAt(frithstone))
            {
                // Crews are hidden here because ShowCrews is skipped and would otherwise leave
                // them up.
                _crews.SetActive(false);
                ShowOutpostRank(frithstone, zdo);
                return;
            }
            // Runs before the tier texts. It is throttled on its own clock, separate from the
            // requirement count.
            ShowCrews(frithstone);
            int rank = SettlementTier.Of(zdo);
            string name = frithstone != null ? SettlementName.Of(frithstone) : string.Empty;
            // Both numbers are shown: a level on its own does not say how far there is to go.
            _now.text = string.Format(L("$inn_tier_now"), name, L(SettlementTier.NameKey(rank)), rank, 4);
            int animals = SettlementTier.ExtraPackAnimals(rank);
            string gives = string.Format(L("$inn_tier_gives"), SettlementTier.CaravanCrew(rank));
            // Extra pack animals are mentioned only when the tier gives some and roads allow pack
            // animals at all.
            if (animals > 0 && PackAnimals.MostPerRoad > 0) gives += " " + string.Format(L("$inn_tier_gives_animals"), animals);
            _gives.text = gives;

            // Tier 4 and tier 3 each have their own line. At tier 2 the line is empty, because
            // NextBrings mentions tier 3's sending. Tiers below 2 say nothing is sent yet. With
            // founding off the line is hidden.
            string sends = !Utangard.Founding ? string.Empty
                : rank >= 4 ? L("$inn_utangard_sends_4")
                : rank >= 3 ? L("$inn_utangard_sends_3")
                : rank + 1 >= 3 ? string.Empty
                : L("$inn_utangard_sends_none");
            _sends.text = sends;
            _sends.gameObject.SetActive(sends.Length > 0);

            ShowOutpost(frithstone, zdo);

            // Four is the top tier, so nothing further is asked for.
            if (rank >= 4) { ShowTop(); return; }

            // Same once-a-second throttle as the outpost view, with its own recount of the next
            // tier's needs.
            if (Time.time >= _nextCount)
            {
                _nextCount = Time.time + 1f;
                _counted = SettlementTier.Needs(frithstone, rank + 1);
            }
            _nextHead.text = string.Format(L("$inn_tier_next"), L(SettlementTier.NameKey(rank + 1)));
            string bringing = NextBrings(rank);
            // With nothing new at the next tier, the line is hidden rather than left blank.
            _nextGives.text = bringing.Length > 0 ? string.Format(L("$inn_tier_next_gives"), bringing) : string.Empty;
            _nextGives.gameObject.SetActive(bringing.Length > 0);
            ShowChecks(frithstone);
        }

        /// What moving up a level brings that the present one does not. Only what changes is said, so
        /// a level whose next has nothing new prints nothing here.
        private static string NextBrings(int tier)
        {
            List<string> brings = new List<string>();
            int next = tier + 1;
            // Each benefit is listed only if the next tier raises it. For example, the same crew
            // at tiers 1 and 2 adds no carrier line.
            if (SettlementTier.CaravanCrew(next) > SettlementTier.CaravanCrew(tier))
                brings.Add(string.Format(L("$inn_tier_next_carriers"), SettlementTier.CaravanCrew(next)));
            if (SettlementTier.ExtraPackAnimals(next) > SettlementTier.ExtraPackAnimals(tier) && PackAnimals.MostPerRoad > 0)
                brings.Add(string.Format(L("$inn_tier_next_animals"), SettlementTier.ExtraPackAnimals(next)));
            // Sending crews is tied to reaching tier 3 or tier 4 exactly, so at most one of these
            // two lines is added.
            if (Utangard.Founding && next == 3) brings.Add(L("$inn_tier_next_sends_3"));
            else if (Utangard.Founding && next == 4) brings.Add(L("$inn_tier_next_sends_4"));
            return string.Join("; ", brings);
        }

        /// <summary>
        /// Holds the widgets of one pooled crew row. The pool shows and hides rows through Root.
        /// </summary>
        private sealed class CrewRow
        {
            internal GameObject Root;
            internal RowWidget Row;
            internal Text Crew;
        }
    }
}
