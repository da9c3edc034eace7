/*
 * Shows one settlement's stock as a panel tab: a search field, filter chips, help and status
 * notes, and one collapsible card per stock category, each listing items with their held count,
 * reserve, target and import switch. Build creates the widgets once and has to run before Opened
 * or Refresh, which write to them. Refresh runs Gather (ledger and settler counts), ReadLinks
 * (cached network check), Remember (per-settlement folds), Explain (help text) and Sort. Sort
 * filters the sorted item list and hands it to each Group, which fills pooled StockRows. Rows send
 * target, reserve and import requests and note them in static maps, so the next Gather keeps
 * showing the intended values until the ledger reports them or three seconds pass.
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
    /// <summary>
    /// The settlement's stock, grouped by category: what is held, the target and reserve
    /// for each item, and how each category takes part in the network.
    /// </summary>
    internal sealed class StockTab : IPanelTab
    {
        /// <summary>
        /// Fold state of the settlement now shown. Remember points this at that settlement's entry
        /// in _folds, so Toggle and ShowAll write straight into the stored map.
        /// </summary>
        private Dictionary<StockCategories.Kind, Fold> _fold = new Dictionary<StockCategories.Kind, Fold>();
        /// <summary>
        /// One card per entry of StockCategories.Order, in that order, created by Build.
        /// </summary>
        private readonly List<Group> _groups = new List<Group>();
        /// <summary>
        /// Every item key ordered by localized name, case-insensitive in the current culture;
        /// Gather rebuilds it only when the key set changes.
        /// </summary>
        private readonly List<string> _all = new List<string>();
        /// <summary>
        /// The key set _all was last built from; Gather compares it with _keysNow to decide whether
        /// to re-sort.
        /// </summary>
        private readonly HashSet<string> _sortedFrom = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _keysNow = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Items reachable through a known recipe or material that have no target, held or worn
        /// entry; they are listed only while a search is typed.
        /// </summary>
        private readonly HashSet<string> _onlyCraftable = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch list refilled on each Sort with the items that pass the filter and search.
        /// </summary>
        private readonly List<string> _matching = new List<string>();
        /// <summary>
        /// Ledger targets with pending requests laid over them; a missing key means no target.
        /// </summary>
        private IReadOnlyDictionary<string, int> _targets = new Dictionary<string, int>();
        private IReadOnlyDictionary<string, int> _held = new Dictionary<string, int>();
        /// <summary>Items the ledger reports as held below their need.</summary>
        private readonly HashSet<string> _shortItems = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of localized item names, cleared by NameOf whenever the selected language changes.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _namesLanguage;
        /// <summary>
        /// Items set to import. Gather replaces it from the ledger, and StockRow.ToggleImport
        /// changes it at once so the button reflects a click before the ledger is reread.
        /// </summary>
        private static HashSet<string> _imports = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Requested targets not yet seen in the ledger: item to (requested value, unscaled time
        /// when the request is dropped).
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<int, float>> Pending =
            new Dictionary<string, KeyValuePair<int, float>>(StringComparer.Ordinal);
        /// <summary>
        /// Reserves as shown, including pending ones; static so StockRow.Show can read them for
        /// each item.
        /// </summary>
        private static IReadOnlyDictionary<string, int> _reserves = new Dictionary<string, int>();
        // What the settlers wear or carry, counted beside what they hold.
        private static IReadOnlyDictionary<string, int> _worn = new Dictionary<string, int>();
        /// <summary>
        /// Requested reserves in the same shape as Pending; a requested value of -1 asks for the
        /// reserve to be removed.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<int, float>> ReservePending =
            new Dictionary<string, KeyValuePair<int, float>>(StringComparer.Ordinal);

        private UnityEngine.UI.InputField _search;
        private Text _targetCount;
        private Text _empty;
        private Text _noMatch;
        private Text _readOnly;
        private Text _noCount;
        private RectTransform _network;
        /// <summary>
        /// Settlement set by Gather; while it is null, Sort does nothing.
        /// </summary>
        private Frithstone _frithstone;
        /// <summary>
        /// True when Gather found a valid settler whose inventory could be counted; without one,
        /// held figures show a dash and card summaries fall back to ledger numbers.
        /// </summary>
        private bool _counted;
        private bool _linked;
        private float _linkedUntil;        // seconds; the tie to a settlement changes, not frames
        /// <summary>
        /// The settlement whose link state _linked holds; a different id bypasses the two-second
        /// cache.
        /// </summary>
        private ZDOID _linkedFor = ZDOID.None;
        private const float LinkSeconds = 2f;
        /// <summary>
        /// How long a pending target or reserve overrides the ledger before it is dropped.
        /// </summary>
        private const float PendingSeconds = 3f;
        /// <summary>
        /// The three filter values double as indexes into _filters, because Paint compares a chip's
        /// index with _filter.
        /// </summary>
        private const int ShowEverything = 0;
        private const int ShowTargeted = 1;
        private const int ShowHeld = 2;
        private const int SearchLimit = 24;
        /// <summary>
        /// A card folded to Some with more items than this shows only targeted or short items.
        /// </summary>
        private const int FocusLimit = 12;
        private int _filter;
        private readonly List<Button> _filters = new List<Button>();
        private Text _help;
        private Text _outpostNote;
        private Button _helpButton;
        /// <summary>
        /// Whether the local player may change targets, reserves, imports and modes here; set in
        /// Gather.
        /// </summary>
        private bool _mayManage;
        /// <summary>
        /// Column widths shared by the card headings and the item rows; GapWidth also sizes the
        /// filter chips.
        /// </summary>
        private const float HeldWidth = 70f;
        private const float ButtonWidth = 30f;
        private const float TargetWidth = 56f;
        private const float ReserveWidth = 48f;
        private const float GapWidth = 140f;
        private const float ImportWidth = 74f;
        private const float ModeWidth = 96f;
        private const float ShowAllWidth = 120f;
        private const float RowSpacing = 6f;
        private const float CardPadding = 10f;
        private const float CardInset = 14f;
        private const float SpacerWidth = 16f;
        /// <summary>
        /// Faint white wash laid on every other row.
        /// </summary>
        private static readonly Color Stripe = new Color(1f, 1f, 1f, 0.04f);

        public string LabelKey => "$inn_panel_tab_stock";

        /// <summary>
        /// The tab is offered only while the settlement ledger is enabled.
        /// </summary>
        public bool Available => SettlementLedger.Enabled;

        /// <summary>
        /// Resets the per-build lists and caches so widgets from an earlier body are dropped. The
        /// order of the calls below is the order of the notes from top to bottom.
        /// </summary>
        public void Build(RectTransform body)
        {
            _groups.Clear();
            _filters.Clear();
            _sortedFrom.Clear();
            // Forces Explain to write the help text into the newly created note.
            _helpFor = -1;
            // Forces ReadLinks to recompute on the next Refresh rather than trust the cache.
            _linkedFor = ZDOID.None;
            var column = InnangardGui.Stack(body, 6f);
            InnangardGui.Note(column, Localization.instance.Localize("$inn_panel_stock_lead"));
            BuildControls(column);
            _outpostNote = InnangardGui.Note(column, Localization.instance.Localize("$inn_net_outpost_sends"));
            _outpostNote.color = InnangardGui.OutpostTitle;
            // Kept in the layout and toggled by the help button.
            _help = InnangardGui.Note(column, string.Empty);
            _help.gameObject.SetActive(false);
            _readOnly = InnangardGui.Note(column, Localization.instance.Localize("$inn_panel_stock_readonly"));
            _readOnly.color = InnangardGui.Warning;
            _noCount = InnangardGui.Note(column, Localization.instance.Localize("$inn_panel_stock_nocount"));
            _noCount.gameObject.SetActive(false);
            // The legend above the cards; Sort hides it when no card has rows showing.
            _columns = Headings(column);

            // The scroller claims the remaining height as a flexible child.
            var fillBox = InnangardGui.Stack(column, 0f);
            var flex = fillBox.gameObject.AddComponent<LayoutElement>();
            flex.flexibleWidth = 1f;
            flex.flexibleHeight = 1f;
            flex.minWidth = 0f;
            flex.preferredWidth = 0f;                        // a wide row cannot drag the panel out of the clamp
            var scroller = InnangardGui.Scroller(fillBox);
            _empty = InnangardGui.Note(scroller, Localization.instance.Localize("$inn_panel_stock_empty"));
            _noMatch = InnangardGui.Note(scroller, Localization.instance.Localize("$inn_panel_stock_nomatch"));
            _network = NetworkHeading(scroller);
            // Each card's callbacks route heading, mode and show-all clicks back to this tab along
            // with the card's own kind.
            foreach (var kind in StockCategories.Order)
            {
                var captured = kind;
                _groups.Add(Group.Make(scroller, kind,
                    () => Toggle(captured), mode => SetMode(captured, mode),
                    () => ShowAll(captured)));
            }
        }

        /// <summary>
        /// Builds the search row (field, clear button, help toggle) and the filter row, whose
        /// leading label becomes the target-count summary.
        /// </summary>
        private void BuildControls(RectTransform column)
        {
            var search = InnangardGui.Row(column, "$inn_panel_stock_search", 34f);
            var field = GUIManager.Instance.CreateInputField(
                search.Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, string.Empty, 16, 260f, 28f);
            // Pins the field to 260 wide so the row layout neither stretches nor squeezes it.
            var width = field.AddComponent<LayoutElement>();
            width.preferredWidth = 260f;
            width.minWidth = 260f;
            width.flexibleWidth = 0f;
            width.preferredHeight = 28f;
            InnangardGui.Placeholder(field, string.Empty);
            _search = field.GetComponent<InputField>();
            _search.characterLimit = SearchLimit;
            // Every keystroke only re-filters the existing list; nothing is reread from the
            // ledger.
            _search.onValueChanged.AddListener(_ => Sort());
            search.Button("×", 32f, () =>
            {
                _search.text = string.Empty;
                // A focused field re-asserts its own text, so it is deactivated after clearing.
                _search.DeactivateInputField();
                Sort();
            });
            search.Space(12f);
            // Toggles the help note and marks the button as chosen while the note is open.
            _helpButton = search.Button("$inn_trade_help", 90f, () =>
            {
                _help.gameObject.SetActive(!_help.gameObject.activeSelf);
                InnangardGui.Chosen(_helpButton, _help.gameObject.activeSelf);
            });
            InnangardGui.Hint(_helpButton, "$inn_trade_help_hint");

            // The filter row's label serves as _targetCount, which Gather fills in.
            var filter = InnangardGui.Row(column, string.Empty, 34f);
            _targetCount = filter.Label;
            _targetCount.color = InnangardGui.Muted;
            // Added in value order so each chip's index in _filters equals its filter value.
            Filter(filter, ShowEverything, "$inn_panel_stock_filter_all");
            Filter(filter, ShowTargeted, "$inn_panel_stock_filter_targets");
            Filter(filter, ShowHeld, "$inn_panel_stock_filter_held");
        }

        private RectTransform _columns;

        /// <summary>
        /// Adds the legend note in beige and returns its transform so Sort can show or hide it.
        /// </summary>
        private RectTransform Headings(RectTransform column)
        {
            var heading = InnangardGui.Note(column, Localization.instance.Localize("$inn_panel_stock_legend"));
            heading.color = GUIManager.Instance.ValheimBeige;
            return heading.rectTransform;
        }

        /// <summary>
        /// A centred network column title with a hint; Sort shows it only when linked and something
        /// matches.
        /// </summary>
        private static RectTransform NetworkHeading(RectTransform column)
        {
            var row = InnangardGui.Row(column, string.Empty, 22f);
            var value = row.Value(300f, 13, TextAnchor.MiddleCenter);
            value.text = Localization.instance.Localize("$inn_stock_col_network");
            InnangardGui.Hint(value, "$inn_stock_col_network_hint");
            row.Space(4f);
            return row.Root;
        }

        /// <summary>
        /// A chip that sets the filter, re-sorts and repaints every chip's chosen state.
        /// </summary>
        private void Filter(RowWidget row, int which, string labelKey)
        {
            var button = row.Button(labelKey, GapWidth, () => { _filter = which; Sort(); Paint(); });
            _filters.Add(button);
        }

        /// <summary>
        /// Marks only the chip whose index equals _filter as chosen.
        /// </summary>
        private void Paint()
        {
            for (var chip = 0; chip < _filters.Count; chip++)
                InnangardGui.Chosen(_filters[chip], chip == _filter);
        }

        /// <summary>
        /// Clicks on a mode button do nothing unless a settlement is shown, the player may manage
        /// it and it is on a network.
        /// </summary>
        private void SetMode(StockCategories.Kind kind, Innangard.Trade.NetMode.Mode mode)
        {
            if (_frithstone != null && _mayManage && _linked)
            {
                NetMode.Set(_frithstone, kind, mode);
                Sort();
            }
        }

        // A closed card opens fully; any open card closes.
        private void Toggle(StockCategories.Kind kind)
        {
            // Shut becomes All; Some or All become Shut. A card first opened as Some thus closes
            // on the first click and reopens fully.
            _fold[kind] = FoldOf(kind) == Fold.Shut ? Fold.All : Fold.Shut;
            Sort();
        }

        /// <summary>
        /// Used by the show-all row under a focused card; All turns the focusing off.
        /// </summary>
        private void ShowAll(StockCategories.Kind kind)
        {
            _fold[kind] = Fold.All;
            Sort();
        }

        /// <summary>
        /// Categories with no stored fold count as Shut.
        /// </summary>
        private Fold FoldOf(StockCategories.Kind kind)
            => _fold.TryGetValue(kind, out var fold) ? fold : Fold.Shut;

        /// <summary>
        /// Shut hides rows, Some shows a focused subset of large cards, All shows every row.
        /// </summary>
        private enum Fold
        {
            Shut,
            Some,
            All,
        }

        /// <summary>
        /// Zeroing the expiry makes ReadLinks recompute the network state on every opening.
        /// </summary>
        public void Opened(Frithstone frithstone)
        {
            Paint();
            _linkedUntil = 0f;
            Refresh(frithstone);
        }

        /// <summary>
        /// The order matters: Gather sets _frithstone and _targets that Remember uses on a first
        /// visit, and ReadLinks sets _linked before Explain and Sort read it.
        /// </summary>
        public void Refresh(Frithstone frithstone)
        {
            var outpost = Utangard.IsAt(frithstone);
            _outpostNote.gameObject.SetActive(outpost);
            Gather(frithstone);
            ReadLinks(frithstone);
            Remember(frithstone);
            Explain(outpost);
            Sort();
        }

        /// <summary>The folds of each settlement, as it left them. Per settlement, not
        /// per panel: flipping a card at one settlement should not carry over to another.</summary>
        private readonly Dictionary<string, Dictionary<StockCategories.Kind, Fold>> _folds =
            new Dictionary<string, Dictionary<StockCategories.Kind, Fold>>(StringComparer.Ordinal);

        /// <summary>
        /// Restores this settlement's folds, or on the first visit creates them. A missed
        /// TryGetValue leaves _fold null, so the new map is assigned before anything reads it.
        /// </summary>
        private void Remember(Frithstone frithstone)
        {
            if (frithstone == null) return;
            var place = SettlementCode.Of(frithstone);
            if (string.IsNullOrEmpty(place)) place = frithstone.PersistentId.ToString();
            if (_folds.TryGetValue(place, out _fold)) return;

            // First visit: open the categories that have targets or are short on the ledger.
            _fold = new Dictionary<StockCategories.Kind, Fold>();
            _folds[place] = _fold;
            // Any category holding an item with a positive target opens as Some.
            foreach (var pair in _targets)
                if (pair.Value > 0) _fold[StockCategories.Of(pair.Key)] = Fold.Some;
            var ledger = frithstone.LedgerZdo;
            // Remaining categories open as Some when the ledger knows their need and holds less
            // than it.
            foreach (var kind in StockCategories.Order)
            {
                if (_fold.ContainsKey(kind)) continue;
                var line = NetNeeds.Of(ledger, kind);
                if (line.Known && line.Held < line.Need) _fold[kind] = Fold.Some;
            }
        }

        /// <summary>
        /// The state Explain last wrote the help for; -1 means none yet.
        /// </summary>
        private int _helpFor = -1;

        /// <summary>The help paragraph, rebuilt only when the link or outpost state changes.</summary>
        private void Explain(bool outpost)
        {
            // Packs both flags into 0 to 3: +1 when linked, +2 at an outpost. A linked outpost
            // gives 3.
            var net = _linked ? 1 : 0;
            var state = net + (outpost ? 2 : 0);
            if (state == _helpFor) return;
            _helpFor = state;

            var order = Localization.instance.Localize("$inn_panel_stock_desc");
            // On a network the help leads with the three mode descriptions, then the base text,
            // the import text and the note about distant settlements.
            if (_linked)
            {
                order = Localization.instance.Localize("$inn_net_mode_share_desc") + "\n"
                      + Localization.instance.Localize("$inn_net_mode_keep_desc") + "\n"
                      + Localization.instance.Localize("$inn_net_mode_collect_desc") + "\n\n"
                      + order + "\n"
                      + Localization.instance.Localize("$inn_panel_stock_import_desc") + "\n\n"
                      + Localization.instance.Localize("$inn_panel_stock_net_far");
            }
            else if (Innangard.Trade.TradeFeature.Enabled && !outpost)
            {
                order += "\n" + Localization.instance.Localize("$inn_panel_stock_nonet");
            }
            _help.text = order;
        }

        /// <summary>Whether the settlement is on a network, cached per settlement for a short time.</summary>
        private void ReadLinks(Frithstone frithstone)
        {
            // A null settlement is keyed as ZDOID.None, so it shares one cache entry.
            var id = frithstone != null ? frithstone.PersistentId : ZDOID.None;
            // Recomputing on every Sort would walk all settlements on each filter click and keystroke.
            if (id == _linkedFor && Time.unscaledTime < _linkedUntil) return;
            _linkedFor = id;
            // Caches the answer for two seconds of unscaled time.
            _linkedUntil = Time.unscaledTime + LinkSeconds;
            _linked = OnNetwork(frithstone);
        }

        /// <summary>
        /// Whether the settlement reaches another settlement of the same owner over a planned
        /// route that passes only that owner's settlements; on a client, also whether a route
        /// ends here or network choices were made.
        /// </summary>
        internal static bool OnNetwork(Frithstone stone)
        {
            // Disabled trading, a missing settlement, an outpost, or no ZDO manager all mean not
            // on a network.
            if (!Innangard.Trade.TradeFeature.Enabled || stone == null) return false;
            if (Utangard.IsAt(stone)) return false;
            if (ZDOMan.instance == null) return false;              // no ZDOs to read
            // Collects the other settlements of the same owner as (id, owner) pairs.
            var description = new List<(ZDOID, long)>();
            var linked = stone.PersistentId;
            var owner = stone.OwnerId;
            // A settlement without a persistent id or an owner cannot be matched to others.
            if (linked == ZDOID.None || owner == 0) return false;

            foreach (var record in FrithstoneRegistry.All())
            {
                if (record == null || record.Id == linked || record.OwnerId != owner) continue;
                description.Add((record.Id, owner));
            }

            foreach (var candidate in description)
            {
                // Outposts are skipped as destinations.
                if (Utangard.Is(candidate.Item1)) continue;
                // A planned route counts only when every hop is a registered settlement of this
                // owner and none is an outpost; one such route is enough.
                var way = Shipment.Plan(linked, candidate.Item1);
                if (way == null || way.Count == 0) continue;
                var wholly = true;
                foreach (var hop in way)
                {
                    var record = FrithstoneRegistry.Find(hop.Id);
                    if (record == null || record.OwnerId != owner || Utangard.Is(hop.Id)) { wholly = false; break; }
                }
                if (wholly) return true;
            }
            // When not the server, a route ending here or ledger choices also count as being on a
            // network.
            return ZNet.instance != null && !ZNet.instance.IsServer()
                && (RouteEndsAt(stone, linked) || ChoicesMade(stone.LedgerZdo));
        }

        // Route ZDOs are infrequent site state, so a direct scan around the frith is enough here.
        private static bool RouteEndsAt(Frithstone stone, ZDOID me)
        {
            var code = SettlementCode.Of(stone);
            return RouteEndsAt("Innangard_TradeRoute",
                "inn_route_from", "inn_route_to", "inn_route_from_code", "inn_route_to_code", me, code)
                || RouteEndsAt("Innangard_SeaRoute",
                   "inn_sea_from", "inn_sea_to", "inn_sea_from_code", "inn_sea_to_code", me, code);
        }

        /// <summary>
        /// Scans route ZDOs of the given prefab, passing 15f to the scan; a route ends here if
        /// either endpoint id or endpoint code matches.
        /// </summary>
        private static bool RouteEndsAt(string prefab, string fromKey, string toKey, string fromCodeKey, string toCodeKey, ZDOID me, string code)
        {
            foreach (var zdo in ZdoScan.All(prefab, 15f))
            {
                if (zdo == null || !zdo.IsValid()) continue;
                if (zdo.GetZDOID(fromKey) == me || zdo.GetZDOID(toKey) == me) return true;
                // The settlement code matches a route whose endpoint is not loaded nearby.
                if (!string.IsNullOrEmpty(code)
                    && (zdo.GetString(fromCodeKey, string.Empty) == code || zdo.GetString(toCodeKey, string.Empty) == code))
                    return true;
            }
            return false;
        }

        /// <summary>Whether any category mode differs from its default or any import is set.
        /// Derived, never stored.</summary>
        private static bool ChoicesMade(ZDO ledger)
        {
            if (ledger == null) return false;
            foreach (var kind in StockCategories.Order)
                if (Innangard.Trade.NetMode.Get(ledger, kind) != Innangard.Trade.NetMode.DefaultFor(kind))
                    return true;
            return Innangard.Trade.SupplyOrders.Imports(ledger).Count > 0;
        }

        /// <summary>
        /// Localizes an item key once per language; a language change empties the whole cache
        /// before the lookup.
        /// </summary>
        private static string NameOf(string item)
        {
            var language = Localization.instance.GetSelectedLanguage();
            if (!StringComparer.Ordinal.Equals(language, _namesLanguage))
            {
                _namesLanguage = language;
                Names.Clear();
            }
            if (!Names.TryGetValue(item, out var name))
            {
                name = Localization.instance.Localize(item);
                Names[item] = name;
            }
            return name;
        }

        /// <summary>
        /// A newer request for the same item replaces the older one and restarts the three-second
        /// wait.
        /// </summary>
        internal static void Expect(string item, int target)
        {
            Pending[item] = new KeyValuePair<int, float>(target, Time.unscaledTime + PendingSeconds);
        }

        /// <summary>
        /// Same as Expect for reserves; -1 requests removal.
        /// </summary>
        internal static void ExpectReserve(string item, int reserve)
        {
            ReservePending[item] = new KeyValuePair<int, float>(reserve, Time.unscaledTime + PendingSeconds);
        }

        // A requested reserve is shown until the ledger reports it or the wait runs out.
        private static IReadOnlyDictionary<string, int> WithPendingReserves(IReadOnlyDictionary<string, int> written)
        {
            if (ReservePending.Count == 0) return written;
            var shown = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var pair in written) shown[pair.Key] = pair.Value;
            var landed = new List<string>();
            foreach (var pair in ReservePending)
            {
                // A missing reserve reads as -1, so a pending removal lands as soon as the ledger
                // has no entry.
                var seen = written.TryGetValue(pair.Key, out var value) ? value : -1;
                if (seen == pair.Value.Key || Time.unscaledTime > pair.Value.Value) landed.Add(pair.Key);
                else if (pair.Value.Key >= 0) shown[pair.Key] = pair.Value.Key;
                else shown.Remove(pair.Key);      // a pending removal of the reserve
            }
            // Entries are removed after the loop because the dictionary cannot change while it is
            // enumerated.
            foreach (var item in landed) ReservePending.Remove(item);
            return shown;
        }

        /// <summary>
        /// Copies the written targets and lays each pending one over them. A missing key reads as
        /// 0, so a pending target of 0 lands once the ledger drops the item.
        /// </summary>
        private static IReadOnlyDictionary<string, int> WithPending(IReadOnlyDictionary<string, int> written)
        {
            if (Pending.Count == 0) return written;
            var shown = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var pair in written) shown[pair.Key] = pair.Value;
            var landed = new List<string>();
            foreach (var pair in Pending)
            {
                written.TryGetValue(pair.Key, out var seen);
                // The ledger caught up, or the request has had its time.
                if (seen == pair.Value.Key || Time.unscaledTime > pair.Value.Value)
                {
                    landed.Add(pair.Key);
                    continue;
                }
                if (pair.Value.Key > 0) shown[pair.Key] = pair.Value.Key;   // the intended value, not the written one
                else shown.Remove(pair.Key);
            }
            foreach (var item in landed) Pending.Remove(item);
            return shown;
        }

        /// <summary>
        /// Reads everything Sort and the rows need for this settlement. A null settlement is
        /// recorded and nothing else changes.
        /// </summary>
        private void Gather(Frithstone frithstone)
        {
            _frithstone = frithstone;
            if (frithstone == null) return;
            // A request not yet written back is what the player meant.
            _targets = WithPending(SettlementLedger.Targets(frithstone));
            _reserves = WithPendingReserves(SettlementLedger.Reserves(frithstone));
            _imports = SupplyOrders.Imports(frithstone.LedgerZdo);
            // Any valid settler counts the stock.
            var settler = frithstone.Residents().FirstOrDefault(s => s != null && s.IsValidSettler);
            _counted = settler != null;
            // Held and worn counts come from the first valid settler, or are empty when there is
            // none.
            _held = _counted ? SettlementStock.Held(settler) : new Dictionary<string, int>();
            _worn = _counted ? SettlementStock.Worn(settler) : new Dictionary<string, int>();
            var playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // Managing rights on the stone, or the clan ManageTrade permission at its position.
            // With no local player the id is 0.
            _mayManage = frithstone.CanManage(playerId) || (SettlementPermission.AllowsClanAction(frithstone.OwnerId, playerId,
                           frithstone.transform.position, ClanRoster.Permission.ManageTrade));

            // Craftable through a known recipe or material, but neither targeted nor held.
            _onlyCraftable.Clear();
            // Recipe items and then known materials go to _onlyCraftable when no targets, held or
            // worn entry covers them.
            foreach (var item in SettlementRecipes.Known(frithstone))
                if (!_targets.ContainsKey(item) && !_held.ContainsKey(item) && !_worn.ContainsKey(item)) _onlyCraftable.Add(item);
            var player = Player.m_localPlayer;
            if (player != null && player.m_knownMaterial != null)
                foreach (var material in player.m_knownMaterial)
                    if (!_targets.ContainsKey(material) && !_held.ContainsKey(material) && !_worn.ContainsKey(material)) _onlyCraftable.Add(material);

            // The sorted list is rebuilt only when the set of items changes.
            _keysNow.Clear();
            // The current key set is every target, held, worn and craftable-only item.
            _keysNow.UnionWith(_targets.Keys);
            _keysNow.UnionWith(_held.Keys);
            _keysNow.UnionWith(_worn.Keys);
            _keysNow.UnionWith(_onlyCraftable);
            // Re-sorts only on a changed key set, so value changes alone keep the existing order.
            if (!_keysNow.SetEquals(_sortedFrom) || _all.Count != _keysNow.Count)
            {
                _sortedFrom.Clear();
                _sortedFrom.UnionWith(_keysNow);
                _all.Clear();
                _all.AddRange(_keysNow
                    .OrderBy(NameOf, StringComparer.CurrentCultureIgnoreCase));
            }

            // The summary line: how many items have a target.
            var commanded = _targets.Count(line => line.Value > 0);
            _targetCount.text = commanded > 0
                ? string.Format(Localization.instance.Localize("$inn_panel_stock_target_count"), commanded)
                : Localization.instance.Localize("$inn_panel_stock_target_none");
            // The read-only note shows when the player may not manage, and the no-count note when
            // no settler was found.
            _readOnly.gameObject.SetActive(!_mayManage);
            _noCount.gameObject.SetActive(!_counted);
        }

        /// <summary>
        /// Applies filter and search, works out short items, sets the notes, then lets each card
        /// lay itself out.
        /// </summary>
        private void Sort()
        {
            if (_frithstone == null) return;
            // Leading and trailing spaces are ignored in the search.
            var looking = _search != null ? _search.text.Trim() : string.Empty;
            _matching.Clear();
            foreach (var item in _all)
                if (Wanted(item, looking)) _matching.Add(item);

            // An item is short when the ledger's need exceeds what it holds; a missing held entry
            // counts as 0, so any positive need without one is short.
            var snap = NetNeeds.Read(_frithstone.LedgerZdo);
            _shortItems.Clear();
            foreach (var pair in snap.NeedItem)
            {
                snap.HeldItem.TryGetValue(pair.Key, out var held);
                if (held < pair.Value) _shortItems.Add(pair.Key);
            }

            // The empty note only where there is truly nothing to show.
            var empty = _all.Count == _onlyCraftable.Count && looking.Length == 0;
            _empty.gameObject.SetActive(empty);
            _noMatch.gameObject.SetActive(!empty && _matching.Count == 0);

            // Searching or the targets filter opens every card that has matches and disables
            // folding.
            var wantsTheList = looking.Length > 0 || _filter == ShowTargeted;
            _network.gameObject.SetActive(_matching.Count > 0 && _linked);
            var anySection = false;
            foreach (var section in _groups)
                anySection |= section.Show(_matching, FoldOf(section.Kind), wantsTheList,
                    _targets, _held, _shortItems, _counted, _mayManage, _linked, _frithstone);
            _columns.gameObject.SetActive(anySection);
        }

        /// <summary>
        /// Filters apply in turn: the targets filter needs a positive target; the held filter needs
        /// a positive held or worn count (held 0 and worn 2 passes); craftable-only items need a
        /// search; a search must occur in the localized name.
        /// </summary>
        private bool Wanted(string item, string looking)
        {
            if (_filter == ShowTargeted && (!_targets.TryGetValue(item, out var want) || want <= 0)) return false;
            if (_filter == ShowHeld
                && (!_held.TryGetValue(item, out var have) || have <= 0)
                && (!_worn.TryGetValue(item, out var on) || on <= 0)) return false;
            if (looking.Length == 0 && _onlyCraftable.Contains(item)) return false;
            return looking.Length == 0 || NameOf(item).IndexOf(looking, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        // Finer steps near the small end (1, 5, 10, 25).
        private static int Step(int current, int direction)
        {
            var size = direction > 0
                ? (current < 5 ? 1 : current < 20 ? 5 : current < 100 ? 10 : 25)
                : (current <= 5 ? 1 : current <= 20 ? 5 : current <= 100 ? 10 : 25);
            return Mathf.Clamp(current + direction * size, 0, 10000);
        }

        /// <summary>
        /// One category card: a clickable heading with marker, title and summary, the three mode
        /// buttons, column headings, pooled rows and a show-all row.
        /// </summary>
        private sealed class Group
        {
            internal StockCategories.Kind Kind;
            private RectTransform _root;
            /// <summary>
            /// Indexed by the numeric value of each mode, 0 to 2.
            /// </summary>
            private readonly Button[] _modes = new Button[3];
            private Button _toggle;
            private GameObject _nameLine;
            private Text _marker;
            private Text _heading;
            private Text _summary;
            private RectTransform _modeStrip;
            private RowPool<StockRow> _rows;
            private RectTransform _columnWords;
            /// <summary>
            /// The heading cell over the import column; shown only while linked.
            /// </summary>
            private GameObject _columnImport;
            /// <summary>
            /// The row under a focused card that counts hidden items and offers show-all.
            /// </summary>
            private RectTransform _more;
            private Text _moreLabel;
            /// <summary>
            /// Scratch lists: this category's matches, and the ones actually drawn.
            /// </summary>
            private readonly List<string> _mine = new List<string>();
            private readonly List<string> _shown = new List<string>();

            /// <summary>
            /// Both arrays are read by the numeric value of each mode, so their order must follow
            /// the mode values.
            /// </summary>
            private static readonly string[] ModeKeys = { "$inn_net_mode_share", "$inn_net_mode_keep", "$inn_net_mode_collect" };
            private static readonly string[] ModeHints = { "$inn_net_mode_share_desc", "$inn_net_mode_keep_desc", "$inn_net_mode_collect_desc" };
            // A white wash of varying alpha for rest, hover and press.
            private static readonly Color Rest = new Color(1f, 1f, 1f, 0f);
            private static readonly Color Hover = new Color(1f, 1f, 1f, 0.07f);
            private static readonly Color Held = new Color(1f, 1f, 1f, 0.13f);

            /// <summary>
            /// Builds the card under the given column and wires heading clicks to toggled, mode
            /// buttons to chose and the show-all button to showAll.
            /// </summary>
            internal static Group Make(RectTransform column, StockCategories.Kind kind, Action toggled,
                Action<Innangard.Trade.NetMode.Mode> chose, Action showAll)
            {
                var group = new Group { Kind = kind };
                group._root = InnangardGui.Card(column, 2f);
                var rows = InnangardGui.Rows(group._root, 8f, TextAnchor.UpperLeft, expand: false);
                // Lays the heading area and the mode strip side by side without stretching them to
                // one height.
                rows.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;

                // The whole heading area above the rows expands and collapses the card.
                var pressable = InnangardGui.Stack(rows, 0f);
                var frame = pressable.gameObject.AddComponent<LayoutElement>();
                frame.flexibleWidth = 1f;
                frame.minWidth = 0f;
                frame.preferredWidth = 0f;
                // A white image whose tint gives the heading area its look: invisible at rest, a
                // faint wash on hover and a stronger one when pressed.
                var cover = pressable.gameObject.AddComponent<Image>();
                cover.color = Color.white;
                group._toggle = pressable.gameObject.AddComponent<Button>();
                group._toggle.targetGraphic = cover;
                group._toggle.transition = Selectable.Transition.ColorTint;
                var states = group._toggle.colors;
                states.normalColor = Rest;
                states.highlightedColor = Hover;
                states.pressedColor = Held;
                states.selectedColor = Rest;
                states.disabledColor = Rest;
                states.colorMultiplier = 1f;
                states.fadeDuration = 0.08f;
                group._toggle.colors = states;
                InnangardGui.MouseOnly(group._toggle);
                group._toggle.onClick.AddListener(() => toggled());

                var headline = InnangardGui.Rows(pressable, 6f, TextAnchor.MiddleLeft, expand: false);
                var headlineHeight = headline.gameObject.AddComponent<LayoutElement>();
                headlineHeight.preferredHeight = 28f;
                headlineHeight.minHeight = 28f;
                headline.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                group._nameLine = headline.gameObject;
                group._marker = InnangardGui.Write(headline, "+", 18, GUIManager.Instance.ValheimOrange,
                    TextAnchor.MiddleCenter);
                var markerGuard = group._marker.gameObject.AddComponent<LayoutElement>();
                markerGuard.preferredWidth = SpacerWidth;
                markerGuard.minWidth = SpacerWidth;
                markerGuard.flexibleWidth = 0f;
                group._heading = InnangardGui.Write(headline, string.Empty, 18, GUIManager.Instance.ValheimOrange,
                    TextAnchor.MiddleLeft);
                // BestFit shrinks the title where the text needs it.
                group._heading.resizeTextForBestFit = true;
                group._heading.resizeTextMinSize = 11;
                group._heading.resizeTextMaxSize = 18;
                var headlineGuard = group._heading.gameObject.AddComponent<LayoutElement>();
                headlineGuard.flexibleWidth = 1f;
                headlineGuard.minWidth = 0f;

                group._summary = InnangardGui.Note(pressable, string.Empty);
                group._modeStrip = InnangardGui.Rows(rows, 6f, TextAnchor.MiddleRight);
                group._modeStrip.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
                group._modeStrip.gameObject.AddComponent<LayoutElement>().flexibleWidth = 0f;
                for (var mode = 0; mode < 3; mode++)
                {
                    // Each button's click passes its own mode value.
                    var choice = (Innangard.Trade.NetMode.Mode)mode;
                    var button = group._modes[mode] = InnangardGui.Press(group._modeStrip,
                        Localization.instance.Localize(ModeKeys[mode]), ModeWidth, 28f,
                        () => chose(choice));
                    InnangardGui.Hint(button, ModeHints[mode]);
                }

                // The column headings belong to the section and show only while it is open.
                group._columnWords = StockRow.MakeHeadings(group._root, out group._columnImport);
                group._columnWords.gameObject.SetActive(false);
                // The pool creates rows with StockRow.Make and toggles them through each row's
                // root object.
                group._rows = new RowPool<StockRow>(group._root, StockRow.Make, row => row.Root.gameObject);

                // The show-all row starts hidden; Show turns it on when rows are held back.
                var lift = InnangardGui.Row(group._root, string.Empty, 30f);
                group._more = lift.Root;
                group._moreLabel = lift.Label;
                group._moreLabel.color = InnangardGui.Muted;
                group._moreLabel.fontSize = 14;
                group._moreLabel.resizeTextMaxSize = 14;
                lift.Button("$inn_stock_show_all", ShowAllWidth, showAll);
                group._more.gameObject.SetActive(false);
                return group;
            }

            /// <summary>
            /// Lays out the card for the given items and fold. Returns true only when at least one
            /// row is drawn, and false when the card is hidden or closed.
            /// </summary>
            internal bool Show(List<string> showing, Fold fold, bool forced,
                IReadOnlyDictionary<string, int> targets, IReadOnlyDictionary<string, int> held,
                HashSet<string> shortItems, bool counted, bool mayManage, bool linked, Frithstone frithstone)
            {
                _mine.Clear();
                // Keeps only this category's items; a card with none is hidden.
                foreach (var item in showing)
                    if (StockCategories.Of(item) == Kind) _mine.Add(item);
                _root.gameObject.SetActive(_mine.Count > 0);
                if (_mine.Count == 0) return false;

                // A forced list opens the card whatever its fold.
                var unfolded = forced || fold != Fold.Shut;

                // Total held across this card's matching items, used by the plain summary.
                var here = 0;
                foreach (var item in _mine)
                    here += held.TryGetValue(item, out var n) ? n : 0;

                _heading.text = Localization.instance.Localize(StockCategories.TitleKey(Kind));
                _toggle.interactable = !forced;   // a filter open never collapses under the cursor
                // No marker when forced, "-" when open, "+" when closed.
                _marker.text = forced ? string.Empty : unfolded ? "-" : "+";
                var pressHint = forced ? null : unfolded ? "$inn_stock_card_close_hint" : "$inn_stock_card_open_hint";
                InnangardGui.Hint(_nameLine, pressHint);

                var away = Utangard.IsAt(frithstone);
                // Summarize needs all these inputs because the ledger line, outpost state, link
                // state and whether stock was counted each change the wording.
                Summarize(NetNeeds.Of(frithstone?.LedgerZdo, Kind), away, linked, counted, here, pressHint, held, frithstone);

                // Mode buttons appear only on a network; the chosen one follows the ledger and all
                // are disabled for players who may not manage.
                _modeStrip.gameObject.SetActive(linked);
                if (linked)
                {
                    var picked = NetMode.Get(frithstone?.LedgerZdo, Kind);
                    for (var mode = 0; mode < 3; mode++)
                    {
                        InnangardGui.Chosen(_modes[mode], picked == (Innangard.Trade.NetMode.Mode)mode);
                        InnangardGui.Usable(_modes[mode], mayManage);
                    }
                }
                _columnWords.gameObject.SetActive(unfolded);
                _columnImport.SetActive(linked);

                // A closed card hides all pooled rows and the show-all row.
                if (!unfolded)
                {
                    _rows.HideFrom(0);
                    _more.gameObject.SetActive(false);
                    return false;
                }

                _shown.Clear();
                // Focusing applies only to a card folded to Some, not forced, with more than
                // FocusLimit items, and never to Equipment.
                var focus = !forced && fold == Fold.Some && _mine.Count > FocusLimit
                    && Kind != StockCategories.Kind.Equipment;
                // When focused, only items with a positive target or on the short list are kept.
                foreach (var item in _mine)
                    if (!focus || (targets.TryGetValue(item, out var want) && want > 0) || shortItems.Contains(item))
                        _shown.Add(item);
                // With nothing targeted or short, the focused view shows everything.
                if (focus && _shown.Count == 0) _shown.AddRange(_mine);

                var line = 0;
                foreach (var item in _shown)
                {
                    // Odd lines get the stripe, so the shading alternates from the second row.
                    _rows.At(line).Show(item, targets, held, counted, mayManage, linked, frithstone, line % 2 == 1);
                    line += 1;
                }
                // Pooled rows beyond the drawn count are hidden.
                _rows.HideFrom(_shown.Count);

                // Items held back by focusing; 30 matches with 5 drawn gives 25 in the show-all
                // line.
                var hidden = _mine.Count - _shown.Count;
                _more.gameObject.SetActive(hidden > 0);
                if (hidden > 0)
                {
                    _moreLabel.text = string.Format(Localization.instance.Localize("$inn_stock_more_items"), hidden);
                    // Placed after the rows so it stays below them.
                    _more.SetAsLastSibling();
                }
                return _shown.Count > 0;
            }

            /// <summary>
            /// Writes the card's summary and its hover hint from local stock, dock stock and the
            /// ledger's need line.
            /// </summary>
            private void Summarize(NetNeeds.Line network, bool outpost, bool linked, bool counted, int here,
                string pressHint, IReadOnlyDictionary<string, int> held, Frithstone frithstone)
            {
                string text;
                string hint = pressHint;
                int local, dock;
                if (counted)
                {
                    local = 0;
                    foreach (var pair in held)
                        if (NetNeeds.CountsAs(pair.Key, Kind)) local += pair.Value;
                    dock = 0;
                    var chests = frithstone != null ? TradeChest.Of(frithstone) : new List<Container>();
                    foreach (var chest in chests)
                    {
                        var inventory = chest?.GetInventory();
                        if (inventory == null) continue;
                        foreach (var stack in inventory.GetAllItems())
                            if (stack?.m_shared != null && NetNeeds.CountsAs(stack.m_shared.m_name, Kind))
                                dock += stack.m_stack;
                    }
                }
                else
                {
                    // Without a counted settler both come from the ledger: dock from its snapshot,
                    // local as ledger held minus dock, never below zero.
                    dock = frithstone?.LedgerZdo != null ? NetNeeds.Read(frithstone.LedgerZdo).DockOf(Kind) : 0;
                    local = Mathf.Max(0, network.Held - dock);
                }

                var total = local + dock;
                // The network wording applies when the ledger knows this line, this is not an
                // outpost, there is need or stock, and the settlement is linked or has a need.
                if (network.Known && !outpost && (network.Need > 0 || total > 0) && (linked || network.Need > 0))
                {
                    // Stock above need plus spare. Total 50, need 30, spare 10 gives 10 extra.
                    var extra = Mathf.Max(0, total - network.Need - network.Spare);
                    // Short comes first: local 8, need 20 and nothing at the dock shows 8 of 20
                    // with 12 missing.
                    if (total < network.Need)
                        text = string.Format(Localization.instance.Localize("$inn_stock_card_short"), local, network.Need, network.Need - total);
                    else if (dock > 0)
                        text = string.Format(Localization.instance.Localize("$inn_stock_card_needs_local"), local, network.Need);
                    else if (linked)
                        text = extra > 0
                            ? string.Format(Localization.instance.Localize("$inn_stock_card_cook"), total, network.Need, extra, network.Spare)
                            : string.Format(Localization.instance.Localize("$inn_stock_card_needs"), total, network.Need, network.Spare);
                    else
                        text = extra > 0
                            ? string.Format(Localization.instance.Localize("$inn_stock_card_cook_local"), total, network.Need, extra)
                            : string.Format(Localization.instance.Localize("$inn_stock_card_needs_local"), total, network.Need);
                    // Dock stock is appended to whichever sentence was chosen.
                    if (dock > 0)
                        text = string.Format(Localization.instance.Localize("$inn_stock_card_dock"), text, dock);
                    hint = linked ? "$inn_stock_card_hint" : "$inn_stock_card_hint_local";
                }
                else
                {
                    // Otherwise a plain count: held total and item count when counted, only the
                    // item count when not.
                    text = counted
                        ? string.Format(Localization.instance.Localize("$inn_stock_card_summary"), here, _mine.Count)
                        : string.Format(Localization.instance.Localize("$inn_stock_card_kinds"), _mine.Count);
                }
                InnangardGui.Hint(_summary, hint);
                _summary.text = text;
            }
        }

        /// <summary>
        /// One pooled item line: name, gap, held, reserve with its buttons, target with its
        /// buttons, and the import toggle. Show loads an item into it; the buttons send requests
        /// and repaint.
        /// </summary>
        private sealed class StockRow
        {
            private static readonly Color ReserveColour = new Color(0.55f, 0.8f, 1f);
            internal RectTransform Root;
            private Image _stripe;
            private Text _name, _held, _target, _reserve;
            private Button _reserveLess, _reserveMore;
            private Text _gap;
            private Button _less, _more, _import;
            private int _reserveSet = -1;   // what the ledger read; -1 = none on file
            private Text _importLabel;
            private string _item;
            private Frithstone _frithstone;
            /// <summary>
            /// The item's target (0 for none) and its held count.
            /// </summary>
            private int _current, _have;
            private int _wornHere;     // worn or carried by the settlers
            private bool _counted;
            private bool _mayManage;
            private bool _linked;

            /// <summary>
            /// Builds the column heading row, with spaces standing in for the gap and import
            /// columns. importSpace receives the last control, the spacer after the target heading,
            /// so the card can hide it when not linked.
            /// </summary>
            internal static RectTransform MakeHeadings(RectTransform parent, out GameObject importSpace)
            {
                var row = InnangardGui.Row(parent, "$inn_panel_stock_col_item", 22f);
                row.Label.fontSize = 13;
                row.Label.resizeTextMaxSize = 13;
                row.Label.color = InnangardGui.Muted;
                row.Space(GapWidth);
                var heldCol = row.Value(HeldWidth, 13, TextAnchor.MiddleRight);
                heldCol.text = Localization.instance.Localize("$inn_panel_stock_col_held");
                heldCol.color = InnangardGui.Muted;
                row.Space(SpacerWidth);
                var reserveCol = row.Value(ShowAllWidth, 13, TextAnchor.MiddleCenter);
                reserveCol.text = Localization.instance.Localize("$inn_panel_stock_col_reserve");
                reserveCol.color = ReserveColour;
                InnangardGui.Hint(reserveCol, "$inn_panel_stock_col_reserve_hint");
                row.Space(SpacerWidth);
                var targetCol = row.Value(128f, 13, TextAnchor.MiddleCenter);
                targetCol.text = Localization.instance.Localize("$inn_panel_stock_col_target");
                targetCol.color = GUIManager.Instance.ValheimBeige;
                InnangardGui.Hint(targetCol, "$inn_panel_stock_col_target_hint");
                row.Space(ImportWidth);
                importSpace = row.Controls.GetChild(row.Controls.childCount - 1).gameObject;
                return row.Root;
            }

            /// <summary>
            /// Creates the row's widgets left to right in column order; each button calls back into
            /// this row.
            /// </summary>
            internal static StockRow Make(RectTransform parent)
            {
                var row = new StockRow();
                var content = InnangardGui.Row(parent, string.Empty, ButtonWidth);
                row.Root = content.Root;
                row._stripe = content.Root.gameObject.AddComponent<Image>();
                row._stripe.raycastTarget = false;
                row._name = content.Label;
                row._gap = content.Value(GapWidth, 16, TextAnchor.MiddleRight);
                row._held = content.Value(HeldWidth, 16, TextAnchor.MiddleRight);
                content.Space(SpacerWidth);
                row._reserveLess = content.Button("-", ButtonWidth, () => row.SetReserve(-1));
                row._reserve = content.Value(ReserveWidth, 16, TextAnchor.MiddleCenter);
                row._reserveMore = content.Button("+", ButtonWidth, () => row.SetReserve(+1));
                InnangardGui.Hint(row._reserveLess, "$inn_panel_stock_col_reserve_hint");
                InnangardGui.Hint(row._reserveMore, "$inn_panel_stock_col_reserve_hint");
                content.Space(SpacerWidth);
                row._less = content.Button("-", ButtonWidth, () => row.Set(-1));
                row._target = content.Value(TargetWidth, 16, TextAnchor.MiddleCenter);
                row._more = content.Button("+", ButtonWidth, () => row.Set(+1));
                InnangardGui.Hint(row._less, "$inn_panel_stock_col_target_hint");
                InnangardGui.Hint(row._more, "$inn_panel_stock_col_target_hint");
                row._import = content.Button("$inn_panel_stock_import", ImportWidth, row.ToggleImport);
                row._importLabel = row._import.GetComponentInChildren<Text>();
                return row;
            }

            /// <summary>
            /// Steps the target, sends the request, records it as pending so the next Refresh keeps
            /// it, and repaints at once. An unchanged step, at either bound, sends nothing.
            /// </summary>
            private void Set(int direction)
            {
                if (_frithstone == null || string.IsNullOrEmpty(_item) || !_mayManage) return;
                var step = StockTab.Step(_current, direction);
                if (step == _current) return;
                SettlementLedger.RequestSet(_frithstone, _item, step);
                StockTab.Expect(_item, step);
                _current = step;
                PaintFigures();
                PaintImport();
                FrithLore.Tell("inn_lore_store");
            }

            /// <summary>
            /// With no reserve on file, stepping starts from the target. Target 20 pressed down
            /// gives reserve 15; from 15 pressed up reaches 20, equals the target and clears the
            /// reserve. With no target, stepping to 0 also clears it.
            /// </summary>
            private void SetReserve(int direction)
            {
                if (_frithstone == null || string.IsNullOrEmpty(_item) || !_mayManage) return;
                var was = _reserveSet == -1 ? _current : _reserveSet;
                var step = StockTab.Step(was, direction);
                if (step == was) return;
                // Stepping onto the target, or to zero without a target, clears the reserve.
                var reserve = step == _current || (step == 0 && _current <= 0) ? -1 : step;
                SettlementLedger.RequestSetReserve(_frithstone, _item, reserve);
                StockTab.ExpectReserve(_item, reserve);
                _reserveSet = reserve;          // what this row shows is its own state
                PaintFigures();
                FrithLore.Tell("inn_lore_store");
            }

            /// <summary>
            /// Flips import for this item through the settlement and updates the shared set at
            /// once; the next Gather replaces that set from the ledger.
            /// </summary>
            private void ToggleImport()
            {
                var player = Player.m_localPlayer;
                if (_frithstone == null || player == null || string.IsNullOrEmpty(_item) || !_linked) return;
                var now = !StockTab._imports.Contains(_item);
                _frithstone.RequestImportSet(player.GetPlayerID(), _item, now);
                if (now) StockTab._imports.Add(_item); else StockTab._imports.Remove(_item);
                PaintImport();
            }

            // The fill says on or off; the text colour repeats it.
            private void PaintImport()
            {
                var wanted = StockTab._imports.Contains(_item);
                // Shown only with trading enabled and a network link.
                _import.gameObject.SetActive(TradeFeature.Enabled && _linked);
                // Enabled for managers when import is already on, so it can be turned off, or when
                // the item has a target.
                _import.interactable = _mayManage && (wanted || _current > 0);
                _importLabel.text = Localization.instance.Localize("$inn_panel_stock_import");
                _importLabel.color = wanted ? GUIManager.Instance.ValheimOrange : GUIManager.Instance.ValheimBeige;
                InnangardGui.Chosen(_import, wanted);
            }

            /// <summary>
            /// Loads an item into the row. TryGetValue leaves 0 for a missing target or held count,
            /// and a missing reserve reads as -1.
            /// </summary>
            internal void Show(string item, IReadOnlyDictionary<string, int> targets,
                IReadOnlyDictionary<string, int> held, bool counted, bool mayManage,
                bool linked, Frithstone frithstone, bool shaded)
            {
                _item = item;
                _frithstone = frithstone;
                _counted = counted;
                _mayManage = mayManage;
                _linked = linked;
                targets.TryGetValue(item, out _current);
                held.TryGetValue(item, out _have);
                _wornHere = StockTab._worn.TryGetValue(item, out var on) ? on : 0;
                _reserveSet = StockTab._reserves.TryGetValue(item, out var reserve) ? reserve : -1;
                _stripe.color = shaded ? StockTab.Stripe : Color.clear;
                _name.text = StockTab.NameOf(item);
                _less.interactable = mayManage;
                _more.interactable = mayManage;
                _reserveLess.interactable = mayManage;
                _reserveMore.interactable = mayManage;
                PaintFigures();
                PaintImport();
            }

            private void PaintFigures()
            {
                // A dash when uncounted; otherwise held, with worn or carried added after a plus,
                // as in "12+3".
                _held.text = !_counted
                    ? "—"
                    : _wornHere > 0 ? _have + "+" + _wornHere : _have.ToString();
                InnangardGui.Hint(_held, _counted && _wornHere > 0
                    ? string.Format(Localization.instance.Localize("$inn_panel_stock_worn_hint"), _have, _wornHere)
                    : null);
                _target.text = _current > 0 ? _current.ToString() : "—";
                // Only a real target wears the accent.
                _target.color = _current > 0 ? GUIManager.Instance.ValheimBeige : InnangardGui.Muted;

                var keeping = _reserveSet != -1;
                // Without a reserve of its own the row shows the target as the effective reserve
                // in muted colour, or a dash when there is no target either.
                var resting = keeping ? _reserveSet : _current;
                _reserve.text = keeping || _current > 0 ? resting.ToString() : "—";
                _reserve.color = keeping ? ReserveColour : InnangardGui.Muted;

                // The gap is measured against the larger of the target and the reserve.
                var floor = Mathf.Max(_current, keeping ? _reserveSet : 0);
                // Target 20, reserve 10, held 12 and worn 3 give a floor of 20 and a shortfall of
                // 5, shown as a warning; a surplus or an exact match shows muted. Without a floor
                // or a count the gap stays blank.
                if (floor > 0 && _counted)
                {
                    var local = _have + _wornHere - floor;
                    _gap.text = string.Format(Localization.instance.Localize(local >= 0
                            ? "$inn_panel_stock_surplus" : "$inn_panel_stock_short"), Mathf.Abs(local));
                    _gap.color = local < 0 ? InnangardGui.Warning : InnangardGui.Muted;
                }
                else _gap.text = string.Empty;
            }
        }
    }
}
