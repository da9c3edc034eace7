/*
 * Shows a floating window that sets how one chest is sorted. The window offers a label with copy
 * and paste of rules, category tiles, whole-chest choices (outbox, catch-all, left alone), a
 * chest-plan switch, the settlement trades the chest takes in for, and a searchable list of
 * hand-picked item names. A Harmony prefix on Container.Interact sends a modifier-held use to
 * Toggle, which adds one shared component to the plugin's object and then opens or closes it for
 * that chest. Build makes the widgets once, and Open loads the chest's stored names into _selected
 * and the item list. While a chest is set, Update closes the window on distance or Escape and
 * otherwise calls Refresh every quarter second; Refresh rereads the chest's rules, repaints every
 * state, then remeasures and resizes the window. Changes leave through the Request calls of
 * ChestSortRules, ChestPlan and SettlementIntake, and the next Refresh reads them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Innangard.UI;
using Innangard.Trade;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>
    /// Tell Valheim what to put in one chest. [E] with the modifier held on a chest
    /// you may change and this appears in the middle of the screen listing the names
    /// the player knows, with a search box. Press names to choose them; press again
    /// to take them off. Nothing pressed means the chest is filed by what is already
    /// in it, as ever.
    /// </summary>
    internal sealed class ChestSortPanel : MonoBehaviour
    {
        /// <summary>
        /// PanelWidth never changes. PanelHeight is the floor for the height while the hand-picked
        /// list is open, and LeastHeight is the floor in every other case, including under the
        /// screen cap in Resize.
        /// </summary>
        private const float PanelWidth = 780f, PanelHeight = 880f, LeastHeight = 260f;
        private const float TitleHeight = 40f, Edge = 14f, Gap = 8f;
        /// <summary>
        /// MaxUseDistance is in world units and is compared against the player-to-chest distance in
        /// Update. BetweenRefreshes is the number of seconds of unscaled time between two Refresh
        /// calls.
        /// </summary>
        private const float MaxUseDistance = 10f, BetweenRefreshes = 0.25f;
        private const float ItemButtonHeight = 34f;
        private const float ListLeastHeight = 160f;
        private const float IconSize = 28f;
        /// <summary>
        /// One component serves every chest. Toggle creates it on first use and OnDestroy clears
        /// it, so only one sorting window exists at a time.
        /// </summary>
        private static ChestSortPanel _instance;
        /// <summary>
        /// The chest the window is open for. Null means the window is closed; Update, Refresh,
        /// SaveLabel and every button handler check it first.
        /// </summary>
        private Container _container;
        private GameObject _panel;
        /// <summary>
        /// Mirrors whether GUIManager.BlockInput(true) is in force, so Block and Release each reach
        /// Jotunn once, however often they are called.
        /// </summary>
        private bool _blocking;
        private float _nextRefresh;
        /// <summary>
        /// -1 means no height has been applied yet. Every real height is at least LeastHeight, so
        /// the first Resize always passes the under-2 check. Forget puts it back to -1 for a
        /// rebuilt panel.
        /// </summary>
        private float _heightNow = -1f;
        /// <summary>
        /// The skin scale last applied to the panel. -1 stands for not yet scaled, and Forget
        /// resets it so a rebuilt panel is scaled again.
        /// </summary>
        private float _scaledAt = -1f;
        /// <summary>
        /// The names picked in the hand-picked list, compared ordinally. Open and PasteRule replace
        /// the set rather than clear it. Nothing here is stored on the chest until Keep sends it.
        /// </summary>
        private HashSet<string> _selected = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<ItemChoice> _choices = new List<ItemChoice>();
        private readonly List<Button> _roleButtons = new List<Button>();
        private readonly List<Button> _kindButtons = new List<Button>();
        /// <summary>
        /// Whether the chest holds a stored rule. It is read at Open and again on every Refresh.
        /// </summary>
        private bool _wasConfigured;
        private Text _intakeState;
        private Text _intakeNoFrithstone;
        private RectTransform _intakeControls;
        private Button _intakeRemove;
        private Button _intakeAll;
        private Text _origin;
        private InputField _search;
        private RectTransform _grid;
        private Text _noMatch;
        private Text _chosenCount;
        /// <summary>
        /// Refresh sets the chosen and shown state of these buttons from the chest's rules on each
        /// pass.
        /// </summary>
        private Button _anything, _byHand, _handBack, _outbox, _catchAll, _mine;
        private Text _wholeHelp;
        private RectTransform _picking;
        private RectTransform _intakeGrid;
        private Button _intakeChoose;
        /// <summary>
        /// True while the player has pressed Choose to see the trade grid with no trade ticked yet.
        /// Pressing All or Remove resets it.
        /// </summary>
        private bool _showingCrafts;
        /// <summary>
        /// A bit mask of StockCategories.Kind, one bit per kind at 1 &lt;&lt; (int)kind. For
        /// example, kinds 0 and 2 together give 5.
        /// </summary>
        private int _kinds;
        private InputField _label;
        /// <summary>
        /// Static, so a rule copied on one chest is still there to paste on the next chest,
        /// whichever component instance opens it.
        /// </summary>
        private static Copied _copied;
        private Button _paste;
        private GameObject _footer;
        /// <summary>
        /// How long a Say message stays on the panel before Refresh hides it again.
        /// </summary>
        private const float SaidSeconds = 5f;
        private Text _said;
        private float _saidUntil = -1f;
        /// <summary>
        /// True only during Close and SayAndClose. While it is set, Say sends text to the HUD
        /// instead of the panel that is about to hide.
        /// </summary>
        private bool _closing;
        private RectTransform _list;
        private ScrollRect _scroll;
        private RectTransform _column;
        /// <summary>
        /// Set by anything that shows, hides or rewrites part of the column. Remeasure consumes the
        /// flag, so the costly layout rebuild runs only after a change.
        /// </summary>
        private bool _remeasure;
        /// <summary>
        /// An empty spacer in the column. Refresh gives it the spare height while the pick list is
        /// closed and none while it is open.
        /// </summary>
        private LayoutElement _slack;
        private const float IntakeButton = 140f, CellHeight = 28f;
        private const float NameField = 240f, CopyButton = 120f, PasteButton = NameField, ContentsButton = 180f, ListButton = 140f;
        private RowWidget _planRow;
        private Button _planSwitch;
        private Button _keepOut;
        private Text _planAsk;
        private RowWidget _planAskRow;
        private const float HandBackButton = 200f, PlanSwitchButton = 90f;
        private const float KeepOutButton = 230f;
        private const float AskButton = 250f, CancelButton = 140f;
        private Button _askFirst, _askSecond;
        /// <summary>
        /// Whether the pending plan question is about turning the plan on (true) or off (false).
        /// Answer uses it to pick the request, and RefreshPlan uses it to drop a question that is
        /// out of date.
        /// </summary>
        private bool _askingOn;

        /// <summary>Which trade a row, ticked, offers its work to.</summary>
        private static SettlerRole TradeOf(IntakeRoles role)
        {
            // Each intake flag maps to the settler role of the same trade. Any other value, such
            // as None, All or several flags together, falls to Idle. The only use is to ask
            // SettlerRoles.Offered whether a trade button should be usable.
            switch (role)
            {
                case IntakeRoles.Lumberjack: return SettlerRole.Lumberjack;
                case IntakeRoles.Miner: return SettlerRole.Miner;
                case IntakeRoles.Farmer: return SettlerRole.Farmer;
                case IntakeRoles.Forager: return SettlerRole.Forager;
                case IntakeRoles.Hunter: return SettlerRole.Hunter;
                case IntakeRoles.Fisherman: return SettlerRole.Fisherman;
                case IntakeRoles.Cook: return SettlerRole.Cook;
                case IntakeRoles.Builder: return SettlerRole.Builder;
                case IntakeRoles.Guard: return SettlerRole.Guard;
                case IntakeRoles.Follower: return SettlerRole.Follower;
                case IntakeRoles.Smith: return SettlerRole.Smith;
                default: return SettlerRole.Idle;
            }
        }

        /// <summary>The trades a chest may take in for, one tick each.</summary>
        private static readonly (IntakeRoles Role, string Key)[] IntakeChoices =
        {
            (IntakeRoles.Lumberjack, "$inn_trade_lumberjack"), (IntakeRoles.Miner, "$inn_trade_miner"),
            (IntakeRoles.Farmer, "$inn_trade_farmer"), (IntakeRoles.Forager, "$inn_trade_forager"),
            (IntakeRoles.Hunter, "$inn_trade_hunter"), (IntakeRoles.Fisherman, "$inn_role_fisherman"),
            (IntakeRoles.Cook, "$inn_trade_cook"), (IntakeRoles.Builder, "$inn_role_builder"),
            (IntakeRoles.Guard, "$inn_trade_guard"), (IntakeRoles.Follower, "$inn_trade_follower"),
            (IntakeRoles.Smith, "$inn_trade_smith")
        };

        /// <summary>
        /// Opening for the chest already shown closes the window; any other chest is opened in its
        /// place without a Close first. If Open's checks fail, the window for the earlier chest
        /// stays as it was.
        /// </summary>
        internal static void Toggle(Container container)
        {
            // The component is created on first use. With no plugin object to host it, nothing
            // happens.
            if (_instance == null)
            {
                GameObject host = InnangardPlugin.Instance == null ? null : InnangardPlugin.Instance.gameObject;
                if (host == null) return;
                _instance = host.AddComponent<ChestSortPanel>();
            }
            if (_instance._container == container) _instance.Close();
            else _instance.Open(container);
        }

        private void Awake()
        {
            // Jotunn raises this event when its custom GUI layer becomes available again. Forget
            // then drops every reference to the old panel, so the next Open builds a new one.
            GUIManager.OnCustomGUIAvailable += Forget;
        }

        private void OnDestroy()
        {
            // The event is static, so unsubscribing here keeps a destroyed component from being
            // called later.
            GUIManager.OnCustomGUIAvailable -= Forget;
            Release();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Build appends to _roleButtons and _kindButtons with AddRange. Clearing them here keeps
        /// index i matching IntakeChoices and StockCategories.Order after a rebuild. Resetting the
        /// height and scale makes the new panel get sized and scaled, and Release lifts any input
        /// block.
        /// </summary>
        private void Forget()
        {
            _panel = null;
            _heightNow = -1f;
            _container = null;
            _choices.Clear();
            _roleButtons.Clear();
            _kindButtons.Clear();
            _scaledAt = -1f;
            Release();
        }

        private void Open(Container container)
        {
            Player player = Player.m_localPlayer;
            // The local player must be allowed to configure this chest. Otherwise the method
            // returns before any state changes.
            if (player == null || !ChestSortRules.CanConfigure(container, player.GetPlayerID(), false)) return;
            try
            {
                // Build fails while Jotunn's GUI layer is not ready. The window then stays closed
                // and _container is left untouched.
                if (!Build()) return;
                // The chest is set before the reads below, because Populate's Paint and PaintCount
                // and the final Refresh all read _container.
                _container = container;
                FrithLore.Tell("inn_lore_chest");
                _wasConfigured = ChestSortRules.IsConfigured(container);
                _kinds = ChestSortRules.KindsOf(container);
                // The stored names become the selection. BuildChoices then offers each of them
                // even when the player does not know the item.
                _selected = ChestSortRules.ReadItems(container);
                Populate(BuildChoices(container, _selected));
                _search.text = string.Empty;
                _label.text = ChestSortRules.LabelOf(container);
                // The hand-picked list opens by itself only for a chest that already has a stored
                // rule.
                _picking.gameObject.SetActive(_wasConfigured);
                _showingCrafts = false;
                // Everything was laid out while hidden, so the first Refresh rebuilds the layout
                // before it sizes the window.
                _remeasure = true;
                _panel.SetActive(true);
                Block();
                Refresh();
            }
            catch (Exception ex)
            {
                // Any failure while opening is logged, and Close then hides the panel, clears the
                // chest and lifts the input block.
                Jotunn.Logger.LogError("Innangard[stores]: the sorting window failed to open: " + ex);
                Close();
            }
        }

        /// <summary>Say something here, where it was done. Used once the window is open,
        /// so the words land on the panel itself instead of in chat away up the screen.</summary>
        private void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Text starting with $ is treated as a localization key. Any other text is shown as
            // given.
            string shown = text.StartsWith("$") ? Localization.instance.Localize(text) : text;
            // With no visible panel, no chest, or the window closing, the text goes to the
            // player's top-left HUD so it is not lost with the window.
            if (_closing || _said == null || _panel == null || !_panel.activeSelf || _container == null)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, shown);
                return;
            }
            _said.text = shown;
            // Unscaled time, so a paused or slowed game still lets the message expire on time.
            _saidUntil = Time.unscaledTime + SaidSeconds;
            // Only the first show changes the column's height, so only then is a remeasure
            // flagged.
            if (!_said.gameObject.activeSelf)
            {
                _said.gameObject.SetActive(true);
                _remeasure = true;
            }
        }

        /// <summary>Say it, then close the window.</summary>
        private void SayAndClose(string text)
        {
            // Set before Say so the message goes to the HUD. Close clears the flag again once
            // SaveLabel has run.
            _closing = true;
            Say(text);
            Close();
        }

        private void Close()
        {
            // SaveLabel may itself Say, and with _closing set that message goes to the HUD. Any
            // label still being typed is stored before the chest reference is dropped.
            _closing = true;
            SaveLabel();
            _closing = false;
            if (_said != null) _said.gameObject.SetActive(false);
            // Clearing the chest stops Update and Refresh. AskPlan hides any open plan question so
            // it does not show on the next open.
            _container = null;
            AskPlan(false);
            if (_panel != null) _panel.SetActive(false);
            Release();
        }

        private void Block()
        {
            // The _blocking flag makes repeat calls do nothing. Update calls this every frame, so
            // a block that was released while the window is open is put back.
            if (_blocking) return;
            _blocking = true;
            GUIManager.BlockInput(true);
        }

        private void Release()
        {
            if (!_blocking) return;
            _blocking = false;
            GUIManager.BlockInput(false);
        }

        private void Update()
        {
            if (_container == null) return;
            Player player = Player.m_localPlayer;
            // The window closes when the player is gone, the chest's object is inactive, the
            // player is more than 10 units from the chest, or Escape is pressed.
            if (player == null || !_container.gameObject.activeInHierarchy
                || Vector3.Distance(player.transform.position, _container.transform.position) > MaxUseDistance
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            Block();
            if (Time.unscaledTime >= _nextRefresh)
            {
                // States changed elsewhere, such as by another player or by a request coming back,
                // reach the window within a quarter second.
                _nextRefresh = Time.unscaledTime + BetweenRefreshes;
                Refresh();
            }
        }

        // --- building

        private bool Build()
        {
            // The panel is built once and reused by every later Open, until Forget drops it.
            if (_panel != null) return true;
            // CustomGUIFront can be null before Jotunn's GUI is up. Build then reports failure
            // instead of making a panel.
            Transform panels = GUIManager.CustomGUIFront == null ? null : GUIManager.CustomGUIFront.transform;
            if (panels == null || GUIManager.Instance == null) return false;

            // The panel starts centred at its first size. Resize later changes only its height.
            _panel = GUIManager.Instance.CreateWoodpanel(panels, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, PanelWidth, PanelHeight, true);
            if (_panel == null) return false;
            _panel.name = "inn_chest_panel";

            RectTransform title = Child("inn_chest_title", _panel.transform);
            title.anchorMin = new Vector2(0f, 1f);
            title.anchorMax = new Vector2(1f, 1f);
            title.pivot = new Vector2(0.5f, 1f);
            title.anchoredPosition = new Vector2(0f, -Edge);
            // With the anchors stretched across the top, a width of -28 leaves an inset of Edge
            // (14) on each side.
            title.sizeDelta = new Vector2(-28f, TitleHeight);
            InnangardGui.Fill(InnangardGui.Write(title, Localization.instance.Localize("$inn_stores_filter_title"),
                22, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter).rectTransform);

            GameObject close = GUIManager.Instance.CreateButton("x", _panel.transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -30f), 32f, 32f);
            close.GetComponent<Button>().onClick.AddListener(Close);
            InnangardGui.MouseOnly(close.GetComponent<Button>());

            // Everything under the title and over the footer flexes: it is one
            // body and the window is as tall as it needs to be.
            RectTransform body = Child("inn_chest_body", _panel.transform);
            // The body keeps an Edge margin on the left, right and bottom. Its top sits below the
            // title plus a Gap.
            body.offsetMin = new Vector2(Edge, Edge);
            // The body starts below the title.
            body.offsetMax = new Vector2(-Edge, -(Edge + TitleHeight + Gap));
            // One vertical stack holds everything. The order of the Build calls below sets the
            // order from top to bottom, and BuildPicking also appends the slack spacer and the
            // footer row at the bottom.
            RectTransform column = InnangardGui.Stack(body, Gap, false, TextAnchor.UpperLeft, true);
            _column = column;
            BuildNaming(column);
            BuildFilter(column);
            BuildWhole(column);
            BuildIntake(column);
            BuildPicking(column);

            // The hand-picked list is the one part that grows. Everything above is
            // as tall as the words are: a fixed height there leaves most of the
            // window empty for the cost of a few scrolled names.
            Flexible(column, _picking.gameObject);
            // Inside the picking stack, only the scrolling list stretches. The search, content and
            // tally rows keep their natural heights.
            Flexible(_picking, _list.gameObject);
            // This has to come after Flexible, which sets the growing child's minHeight to 0. It
            // keeps the list at least 160 tall even when the window is capped.
            _list.GetComponent<LayoutElement>().minHeight = ListLeastHeight;
            return true;
        }

        /// <summary>Work out the window's height now, while it is open: everything inside was
        /// laid out when everything was hidden and is stale.</summary>
        private void Remeasure()
        {
            // Runs only when something flagged a change, because a forced rebuild is costly.
            if (!_remeasure || _column == null) return;
            _remeasure = false;
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_column);
            Canvas.ForceUpdateCanvases();
            // A row inside a row settles a level per pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_column);
        }

        /// <summary>Cede all the vertical give to one child, wherever it sits in the column.</summary>
        private static void Flexible(RectTransform column, GameObject grows)
        {
            // Every current child gets a LayoutElement. Only the chosen child gets flexible
            // height, and its minHeight is set to 0; the others keep their minHeight. Refresh
            // later overrides the slack spacer's flexible height.
            for (int i = 0; i < column.childCount; i++)
            {
                GameObject child = column.GetChild(i).gameObject;
                LayoutElement le = child.GetComponent<LayoutElement>() ?? child.AddComponent<LayoutElement>();
                le.flexibleHeight = child == grows ? 1f : 0f;
                le.minHeight = child == grows ? 0f : le.minHeight;
            }
        }

        /// <summary>Whether this chest takes in for the trades of the settlement it stands in:
        /// all of them, none, or the ones ticked.</summary>
        private void BuildIntake(RectTransform column)
        {
            RectTransform group = InnangardGui.Section(column, "$inn_stores_intake_section");
            RectTransform seating = InnangardGui.Card(group, 4f);
            InnangardGui.Note(seating,
                string.Format(Localization.instance.Localize("$inn_stores_intake_help"),
                    Localization.instance.Localize(InnInput.MenuKeys)));

            // Shown in place of the controls when CurrentIntake finds no settlement intake for
            // this chest. Refresh switches between the two.
            _intakeNoFrithstone = InnangardGui.Note(seating, Localization.instance.Localize("$inn_stores_intake_no_frithstone"));
            _intakeNoFrithstone.color = InnangardGui.Warning;

            _intakeControls = InnangardGui.Stack(seating, 4f, false, TextAnchor.UpperLeft, true);

            RowWidget open = InnangardGui.Row(_intakeControls, string.Empty, 32f);
            _intakeState = open.Label;
            _intakeAll = open.Button("$inn_stores_intake_all", IntakeButton, () =>
            {
                _showingCrafts = false;
                // Taking in for every trade confirms with a message. Removing the chest from
                // intake, below, sends its request without one.
                RequestIntake(IntakeRoles.All, said: true);
            });
            _intakeRemove = open.Button("$inn_stores_intake_remove", IntakeButton, () =>
            {
                _showingCrafts = false;
                RequestIntake(IntakeRoles.None, said: false);
            });
            _intakeChoose = open.Button("$inn_stores_intake_choose", IntakeButton, () =>
            {
                // Choose only shows or hides the trade grid. Nothing is requested until a trade is
                // pressed.
                _showingCrafts = !_showingCrafts;
                _remeasure = true;
                Refresh();
            });

            _intakeGrid = InnangardGui.Stack(_intakeControls, 4f, false, TextAnchor.UpperLeft, true);
            var pairs = new List<KeyValuePair<string, Action>>();
            foreach ((IntakeRoles role, string key) in IntakeChoices)
            {
                IntakeRoles offered = role;
                pairs.Add(new KeyValuePair<string, Action>(key, () =>
                {
                    SettlementIntake settlement = CurrentIntake();
                    if (settlement != null && _container != null)
                    {
                        IntakeRoles before = settlement.RolesOf(_container);
                        // Flips this one trade in the chest's current set. For example, with Miner
                        // and Cook set, pressing Miner requests Cook alone, and pressing Farmer
                        // requests Miner, Cook and Farmer.
                        settlement.Request(_container, (before & offered) != 0 ? before & ~offered : before | offered);
                    }
                }));
            }
            // The buttons are kept in IntakeChoices order, so Refresh can pair index i with
            // IntakeChoices[i].
            _roleButtons.AddRange(Across(_intakeGrid, 3, pairs));
        }

        /// <summary>Lay buttons out in rows of <paramref name="across"/>, each taking an even
        /// share of the width; the last row is filled out with empty cells.</summary>
        private static List<Button> Across(RectTransform parent, int across, IList<KeyValuePair<string, Action>> presses)
        {
            var buttons = new List<Button>();
            RectTransform row = null;
            for (int i = 0; i < presses.Count; i++)
            {
                // A new row starts every across presses, and each row's height is fixed at
                // CellHeight.
                if (i % across == 0)
                {
                    row = InnangardGui.Rows(parent, 4f, TextAnchor.UpperLeft, true);
                    LayoutElement band = row.gameObject.AddComponent<LayoutElement>();
                    band.minHeight = CellHeight;
                    band.preferredHeight = CellHeight;
                    band.flexibleHeight = 0f;
                }
                // Each tile gets its own copy of the action, so every press runs the action from
                // its own slot.
                Action pressed = presses[i].Value;
                Button tile = InnangardGui.Press(row, Localization.instance.Localize(presses[i].Key),
                    0f, CellHeight, () => pressed());
                Even(tile.gameObject);
                buttons.Add(tile);
            }
            // Pads the last row so its tiles have the same width as the full rows above. With 11
            // trades in rows of 3, 11 % 3 = 2, so (3 - 2) % 3 gives 1 gap cell; with 9, (3 - 0) %
            // 3 gives 0. With no presses, row stays null and nothing is padded.
            for (int gaps = (across - presses.Count % across) % across; gaps > 0 && row != null; gaps--)
            {
                Even(Child("inn_cell_gap", row).gameObject);
            }
            return buttons;
        }

        private static void Even(GameObject cell)
        {
            // A preferred width of zero with flexible width 1 splits the row evenly, whatever each
            // label's length.
            LayoutElement slot = cell.GetComponent<LayoutElement>() ?? cell.AddComponent<LayoutElement>();
            slot.minWidth = 0f;
            slot.preferredWidth = 0f;
            slot.flexibleWidth = 1f;
        }

        private void BuildNaming(RectTransform column)
        {
            RowWidget naming = InnangardGui.Row(column, "$inn_stores_label", ItemButtonHeight);
            GameObject field = GUIManager.Instance.CreateInputField(naming.Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, Localization.instance.Localize("$inn_stores_label_placeholder"),
                16, NameField, 28f);
            LayoutElement fieldSize = field.AddComponent<LayoutElement>();
            fieldSize.preferredWidth = NameField;
            fieldSize.minWidth = NameField;
            fieldSize.flexibleWidth = 0f;
            fieldSize.preferredHeight = 28f;
            _label = field.GetComponent<InputField>();
            // Labels are limited to 32 characters. SaveLabel then passes the text through
            // ChestSortRules.CleanLabel before storing it.
            _label.characterLimit = 32;
            // Fires when editing ends. SaveLabel skips the request when the cleaned text equals
            // the stored label.
            _label.onEndEdit.AddListener(_ => SaveLabel());
            naming.Button("×", 32f, () =>
            {
                _label.text = string.Empty;
                // The field is deactivated before saving, so it does not stay focused on the
                // cleared text.
                _label.DeactivateInputField();
                SaveLabel();
            });

            naming.Button("$inn_stores_copy", CopyButton, CopyRule);
            _paste = naming.Button("$inn_stores_paste_nothing", PasteButton, PasteRule);
            // The message line sits in the column right under the name row. Refresh hides it again
            // after SaidSeconds.
            _said = InnangardGui.Note(column, string.Empty);
            _said.color = GUIManager.Instance.ValheimBeige;
            _said.gameObject.SetActive(false);
        }

        private void BuildPlan(RectTransform column)
        {
            _planRow = InnangardGui.Row(column, "$inn_chestplan_row", 32f);
            _planSwitch = _planRow.Button("$inn_off", PlanSwitchButton, () =>
            {
                Frithstone stone = _container == null ? null : ChestPlan.ManagedStoneFor(_container);
                Player player = Player.m_localPlayer;
                if (stone == null || player == null) return;
                // Counts the chests this would affect, yours and other players', and any waiting
                // upgrades. The question text below is built from these counts.
                ChestPlan.CountForSwitch(stone, out int mine, out int others, out int upgrades);
                if (ChestPlan.IsOn(stone))
                {
                    // Switching off with upgrades waiting asks first what to do with them.
                    if (upgrades == 0)
                    {
                        // Switching off with nothing waiting sends the request at once, and any
                        // open question is closed.
                        stone.RequestChestPlan(player.GetPlayerID(), false, false, false);
                        AskPlan(false);
                    }
                    else
                    {
                        // Switching off with upgrades waiting asks first. The first answer puts
                        // them back, the second leaves them as they are, and both answers are
                        // shown.
                        _askingOn = false;
                        _planAsk.text = string.Format(Localization.instance.Localize("$inn_chestplan_off_ask"), upgrades);
                        InnangardGui.Say(_askFirst, "$inn_chestplan_put_back");
                        InnangardGui.Say(_askSecond, "$inn_chestplan_leave_as_is");
                        _askSecond.gameObject.SetActive(true);
                        AskPlan(true);
                    }
                    return;
                }
                _askingOn = true;
                // Switching on always asks first. The second answer, handing over, is shown only
                // when other players' chests are counted (others > 0).
                _planAsk.text = string.Format(Localization.instance.Localize(others > 0 ? "$inn_chestplan_ask_yours" : "$inn_chestplan_ask"),
                    mine, others);
                InnangardGui.Say(_askFirst, "$inn_chestplan_keep_mine");
                InnangardGui.Say(_askSecond, "$inn_chestplan_hand_over");
                _askSecond.gameObject.SetActive(others > 0);
                AskPlan(true);
            });
            _keepOut = _planRow.Button("$inn_chestplan_keep_out", KeepOutButton, () =>
            {
                if (_container == null) return;
                // Keep-out flips the chest's current state, sends it, and closes the window with a
                // matching message.
                bool keepOut = !ChestSortRules.KeptOut(_container);
                ChestSortRules.RequestKeepOut(_container, keepOut);
                SayAndClose(keepOut ? "$inn_chestplan_kept_out_said" : "$inn_stores_filter_handed_back");
            });
            _planAsk = InnangardGui.Note(column, string.Empty);
            _planAskRow = InnangardGui.Row(column, string.Empty, 32f);
            _askFirst = _planAskRow.Button("$inn_chestplan_keep_mine", AskButton, () => Answer(first: true));
            _askSecond = _planAskRow.Button("$inn_chestplan_hand_over", AskButton, () => Answer(first: false));
            _planAskRow.Button("$inn_panel_cancel", CancelButton, () => AskPlan(false));
            // The question and its answers start hidden until the switch is pressed.
            AskPlan(false);
        }

        private void Answer(bool first)
        {
            // Without a managing stone or a local player, nothing is sent and the question is
            // simply hidden.
            Frithstone stone = _container == null ? null : ChestPlan.ManagedStoneFor(_container);
            Player player = Player.m_localPlayer;
            if (stone != null && player != null)
            {
                // When turning on, the third argument is !first, so keep mine sends false and hand
                // over sends true. When turning off, the fourth argument is first, so put back
                // sends true and leave as is sends false.
                if (_askingOn) stone.RequestChestPlan(player.GetPlayerID(), true, !first, false);
                else stone.RequestChestPlan(player.GetPlayerID(), false, false, first);
            }
            AskPlan(false);
        }

        /// <summary>Show or hide the question the plan switch asks before acting.</summary>
        private void AskPlan(bool asking)
        {
            // Acts only on a change of state, so repeated calls cost nothing. The null check lets
            // Close call this before BuildPlan has run.
            if (_planAsk != null && _planAsk.gameObject.activeSelf != asking)
            {
                _planAsk.gameObject.SetActive(asking);
                _planAskRow.Root.gameObject.SetActive(asking);
                _remeasure = true;
            }
        }

        private void RefreshPlan()
        {
            Frithstone stone = ChestPlan.ManagedStoneFor(_container);
            // The plan row shows only when a frithstone manages this chest, the chest is a
            // stationary player chest, and it is not a trade chest. Otherwise any pending question
            // is hidden as well.
            bool reachable = stone != null && ChestSortRules.IsStationaryPlayerChest(_container)
                && !TradeChest.Is(_container);
            if (_planRow.Root.gameObject.activeSelf != reachable)
            {
                _planRow.Root.gameObject.SetActive(reachable);
                _remeasure = true;
            }
            if (!reachable) { AskPlan(false); return; }
            bool on = ChestPlan.IsOn(stone);
            InnangardGui.Switched(_planSwitch, on);
            // Keep-out is offered only while the plan is on and the chest is not left alone.
            bool offerKeepOut = on && !ChestSortRules.LeftAlone(_container);
            if (_keepOut.gameObject.activeSelf != offerKeepOut) _keepOut.gameObject.SetActive(offerKeepOut);
            InnangardGui.Chosen(_keepOut, ChestSortRules.KeptOut(_container));
            // A question is closed once the plan already stands where the question would have put
            // it. This happens, for example, when a change made elsewhere arrives before the
            // player answers.
            if (_askingOn == on) AskPlan(false);
        }

        private void BuildFilter(RectTransform column)
        {
            RowWidget outcome = InnangardGui.Row(column, string.Empty, 32f);
            _origin = outcome.Label;
            // Shown only for chests the player may not set through the plan, where Refresh shows
            // it in place of hand back. An empty, unconfigured set returns the chest to filing by
            // its contents.
            _anything = outcome.Button("$inn_stores_filter_use_contents", ContentsButton,
                () =>
                {
                    if (_container != null) ChestSortRules.RequestSet(_container, System.Array.Empty<string>(), false, false);
                    SayAndClose("$inn_stores_filter_back_to_auto");
                });
            _handBack = outcome.Button("$inn_stores_filter_hand_back", HandBackButton, () =>
            {
                // A reset is sent only when the player had set the rule or kept the chest out. The
                // window closes with a message either way.
                if (_container != null && (ChestSortRules.SetByPlayer(_container) || ChestSortRules.KeptOut(_container)))
                    ChestSortRules.RequestSet(_container, System.Array.Empty<string>(), false, false);
                SayAndClose("$inn_stores_filter_handed_back");
            });
            // Starts hidden. Refresh shows it only when ChestPlan.MaySet is true for the chest.
            _handBack.gameObject.SetActive(false);
            _byHand = outcome.Button("$inn_stores_filter_by_name", ListButton, () =>
            {
                bool show = !_picking.gameObject.activeSelf;
                // The first time the list is opened on a chest with no rule, no kinds and nothing
                // picked, the chest's sortable contents are picked for the player to start from.
                if (show && _container != null && _selected.Count == 0 && !ChestSortRules.IsConfigured(_container)
                    && !ChestSortRules.IsForKinds(_container))
                {
                    SelectPresentMaterials();
                    Paint(reorder: true);
                }
                _picking.gameObject.SetActive(show);
                _remeasure = true;
                Refresh();
            });

            // The plan rows sit between the origin row and the category help and tiles.
            BuildPlan(column);

            InnangardGui.Note(column, Localization.instance.Localize("$inn_stores_filter_help"));
            RectTransform categories = InnangardGui.Stack(column, 4f, false, TextAnchor.UpperLeft, true);
            var presses = new List<KeyValuePair<string, Action>>();
            foreach (StockCategories.Kind kind in StockCategories.Order)
            {
                // The tiles follow StockCategories.Order, and Refresh pairs _kindButtons[i] with
                // Order[i] by index.
                presses.Add(new KeyValuePair<string, Action>(StockCategories.TitleKey(kind), () => Flip(kind)));
            }
            _kindButtons.AddRange(Across(categories, 3, presses));
        }

        /// <summary>Choices that take the whole chest: an outbox, the catch-all, or one left alone.</summary>
        private void BuildWhole(RectTransform column)
        {
            RectTransform offerings = InnangardGui.Section(column, "$inn_stores_whole_section");
            var buttons = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("$inn_stores_filter_outbox", () =>
                {
                    // An empty set stored as configured marks the chest as an outbox. Refresh
                    // reads configured-with-no-items as the outbox state.
                    if (_container != null) ChestSortRules.RequestSet(_container, System.Array.Empty<string>(), true, false);
                    SayAndClose("$inn_stores_filter_outbox_set");
                }),
                new KeyValuePair<string, Action>("$inn_stores_filter_catch_all", () =>
                {
                    if (_container != null) ChestSortRules.RequestCatchAll(_container);
                    SayAndClose("$inn_stores_filter_catch_all_set");
                }),
                new KeyValuePair<string, Action>("$inn_stores_filter_leave_alone", () =>
                {
                    bool on = false;
                    // Leave-alone flips the chest's current state. With no chest, on stays false
                    // and the message says the chest is shared again.
                    if (_container != null) { on = !ChestSortRules.LeftAlone(_container); ChestSortRules.RequestLeaveAlone(_container, on); }
                    SayAndClose(on ? "$inn_stores_filter_left_alone" : "$inn_stores_filter_shared_again");
                })
            };
            List<Button> tiles = Across(offerings, 3, buttons);
            // Across returns the tiles in list order, so indices 0, 1 and 2 are outbox, catch-all
            // and leave-alone.
            _outbox = tiles[0];
            _catchAll = tiles[1];
            _mine = tiles[2];
            _wholeHelp = InnangardGui.Note(offerings, Localization.instance.Localize("$inn_stores_whole_help"));
        }

        private void BuildPicking(RectTransform column)
        {
            _picking = InnangardGui.Stack(column, 8f, false, TextAnchor.UpperLeft, true);

            RowWidget filtering = InnangardGui.Row(_picking, "$inn_stores_sort_search", ItemButtonHeight);
            GameObject field = GUIManager.Instance.CreateInputField(filtering.Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, string.Empty, 16, 320f, 28f);
            LayoutElement fieldSize = field.AddComponent<LayoutElement>();
            fieldSize.preferredWidth = 320f;
            fieldSize.minWidth = 320f;
            fieldSize.flexibleWidth = 0f;
            fieldSize.preferredHeight = 28f;
            InnangardGui.Placeholder(field, string.Empty);
            _search = field.GetComponent<InputField>();
            // Every keystroke reruns Sort, which only shows or hides buttons and never reorders
            // them, so typing does not move the scroll position.
            _search.characterLimit = 24;
            _search.onValueChanged.AddListener(_ => Sort());
            filtering.Button("×", 32f, () =>
            {
                _search.text = string.Empty;
                _search.DeactivateInputField();
                Sort();
            });

            // What to do with what is in the box, and the way back.
            RowWidget content = InnangardGui.Row(_picking, string.Empty, ItemButtonHeight);
            content.Button("$inn_stores_filter_from_inside", HandBackButton, () =>
            {
                int before = _selected.Count;
                // Adds the chest's sortable contents to the selection and never removes anything.
                // The log reports how many names were new.
                SelectPresentMaterials();
                Paint(reorder: true);
                Diagnostics.Log($"Innangard[stores]: took the list from the chest - {_selected.Count - before} "
                    + $"new name(s), {_selected.Count} chosen, {_choices.Count} row(s) on offer");
            });
            content.Button("$inn_stores_filter_start_over", 150f, () =>
            {
                // Clears only the local selection. The chest keeps its stored rule until Keep is
                // pressed.
                _selected.Clear();
                Paint(reorder: true);
            });

            RectTransform scroller = InnangardGui.Scroller(_picking, 4f);
            _scroll = scroller.GetComponentInParent<ScrollRect>();
            _list = _scroll == null ? scroller : _scroll.GetComponent<RectTransform>();
            // Walks up from the scroll content to its ancestor directly under _picking. Build
            // makes that ancestor the one part that grows and gives it the least height.
            Transform below = scroller;
            while (below.parent != null && below.parent != _picking) below = below.parent;
            _list = below as RectTransform;
            // Three columns of name buttons, each 240 wide and ItemButtonHeight tall.
            _grid = InnangardGui.Grid(scroller, 3, 240f, ItemButtonHeight);
            _noMatch = InnangardGui.Note(scroller, Localization.instance.Localize("$inn_stores_filter_no_match"));

            RowWidget tally = InnangardGui.Row(_picking, string.Empty, 36f);
            _chosenCount = tally.Label;
            tally.Button("$inn_stores_filter_keep", ListLeastHeight, () =>
            {
                // Stores the picked names as a configured set and closes. An empty selection
                // stored this way reads back as an outbox.
                if (_container != null) ChestSortRules.RequestSet(_container, _selected, true, false);
                SayAndClose("$inn_stores_filter_kept");
            });
            tally.Button("$inn_tend_close", PlanSwitchButton, Close);

            // Takes up the height left over while the name list is closed.
            RectTransform give = Child("inn_chest_slack", column);
            // The spacer is a column child with no content. Its height comes only from the
            // flexibleHeight that Refresh sets.
            _slack = give.gameObject.AddComponent<LayoutElement>();
            _slack.minHeight = 0f;
            _slack.preferredHeight = 0f;

            // One at the bottom that does the same as the one at the top, kept
            // where the window ends so a mouse does not have to come back for it.
            RowWidget footing = InnangardGui.Row(column, string.Empty, 36f);
            footing.Button("$inn_tend_close", PlanSwitchButton, Close);
            // Refresh shows this row only while the pick list is closed.
            _footer = footing.Root.gameObject;
        }

        private void Populate(List<ItemChoice> choices)
        {
            // Unity's Destroy takes effect at the end of the frame, so the old buttons linger in
            // the grid until then. _choices is rebuilt from scratch.
            for (int i = _grid.childCount - 1; i >= 0; i--) Destroy(_grid.GetChild(i).gameObject);
            _choices.Clear();
            foreach (ItemChoice choice in choices)
            {
                ItemChoice made = choice;
                made.Button = InnangardGui.Press(_grid, choice.DisplayName, 240f, ItemButtonHeight, () =>
                {
                    // Remove returns false when the name was not picked, so one press toggles it.
                    // Painting without reordering keeps the pressed button where it is.
                    if (!_selected.Remove(made.SharedName)) _selected.Add(made.SharedName);
                    Paint(reorder: false);
                });
                IconOn(made.Button, choice.Icon);
                _choices.Add(made);
            }
            // The new buttons follow the current search text, and the picked names are then moved
            // to the front.
            Sort();
            Paint(reorder: true);
        }

        /// <summary>Put the list back at the top one frame on, once its layout has settled.</summary>
        private IEnumerator ScrollToTop()
        {
            // Waits one frame so the reordered grid has its new layout before the scroll position
            // is set.
            yield return null;
            if (_scroll != null)
            {
                Canvas.ForceUpdateCanvases();
                // In a ScrollRect, a vertical normalized position of 1 is the top.
                _scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>Make room on the button's left for the item's icon and put it there.</summary>
        private static void IconOn(Button button, Sprite icon)
        {
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.alignment = TextAnchor.MiddleLeft;
                // The label is shifted 44 units right even with no icon, so all names line up. The
                // icon sits at 8 and is 28 wide, which leaves an 8-unit gap before the text.
                label.rectTransform.offsetMin = new Vector2(44f, label.rectTransform.offsetMin.y);
            }
            if (icon == null) return;

            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("inn_icon", typeof(RectTransform), typeof(Image)) { layer = 5 };
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(button.transform, false);
            rt.localScale = Vector3.one;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(8f, 0f);
            rt.sizeDelta = new Vector2(IconSize, IconSize);
            Image image = go.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            // The icon does not take raycasts, so clicks on it reach the button underneath.
            image.raycastTarget = false;
        }

        // --- display

        private void Refresh()
        {
            if (_container == null || _panel == null) return;
            // The panel is rescaled only when the skin scale has changed since the last
            // application.
            float skin = InnGuiSkin.Scale;
            if (!Mathf.Approximately(skin, _scaledAt))
            {
                _scaledAt = skin;
                // Scales the window the player opened.
                RectTransform opened = _panel.GetComponent<RectTransform>();
                _panel.transform.localScale = Vector3.one * (opened == null ? skin : InnangardGui.FitScale(opened, skin));
            }
            // An expired message is hidden here, since Refresh runs every quarter second while the
            // window is open.
            if (_said != null && _said.gameObject.activeSelf && Time.unscaledTime >= _saidUntil)
            {
                _said.gameObject.SetActive(false);
                _remeasure = true;
            }
            SettlementIntake intake = CurrentIntake();
            bool reachable = intake != null;
            _intakeNoFrithstone.gameObject.SetActive(!reachable);
            _intakeControls.gameObject.SetActive(reachable);
            if (reachable)
            {
                IntakeRoles roles = intake.RolesOf(_container);
                // Any trade ticked counts as seated, which shows Remove and the current-state
                // wording.
                bool seats = roles != IntakeRoles.None;
                _intakeState.text = Localization.instance.Localize(seats ? "$inn_stores_intake_current" : "$inn_stores_intake_available");
                _intakeRemove.gameObject.SetActive(seats);
                InnangardGui.Chosen(_intakeAll, roles == IntakeRoles.All);
                // Some trades ticked, but not all, keeps the grid open and hides Choose. For
                // example, Miner alone shows the grid with Miner chosen, while All hides the grid
                // unless Choose was pressed.
                bool seatsAre = seats && roles != IntakeRoles.All;
                bool listShown = _showingCrafts || seatsAre;
                if (_intakeGrid.gameObject.activeSelf != listShown)
                {
                    _intakeGrid.gameObject.SetActive(listShown);
                    _remeasure = true;
                }
                _intakeChoose.gameObject.SetActive(!seatsAre);
                for (int i = 0; i < _roleButtons.Count && i < IntakeChoices.Length; i++)
                {
                    InnangardGui.Chosen(_roleButtons[i], (roles & IntakeChoices[i].Role) != 0);
                    // Usable only while the trade is offered.
                    InnangardGui.Usable(_roleButtons[i], SettlerRoles.Offered(TradeOf(IntakeChoices[i].Role)));
                }
            }

            // Read from the chest on every pass, so the window follows changes made by other
            // players or by earlier requests.
            _kinds = ChestSortRules.KindsOf(_container);
            _wasConfigured = ChestSortRules.IsConfigured(_container);
            bool catchAll = ChestSortRules.IsCatchAll(_container);
            // The base origin line in order of precedence: catch-all, then kinds, then configured
            // with no names (outbox), then configured with names (by hand), else filed by
            // contents. Later lines may override it.
            _origin.text = catchAll
                ? Localization.instance.Localize("$inn_stores_filter_is_catch_all")
                : _kinds != 0 ? string.Format(Localization.instance.Localize("$inn_stores_filter_of_a_kind"), KindsNamed())
                : Localization.instance.Localize(_wasConfigured
                    ? ChestSortRules.ReadItems(_container).Count == 0 ? "$inn_stores_filter_is_outbox" : "$inn_stores_filter_by_hand"
                    : "$inn_stores_filter_from_contents");

            for (int i = 0; i < _kindButtons.Count && i < StockCategories.Order.Length; i++)
                InnangardGui.Chosen(_kindButtons[i], (_kinds & (1 << (int)StockCategories.Order[i])) != 0);

            // The paste button names the copied rule and is usable only once something has been
            // copied.
            InnangardGui.Say(_paste, _copied == null
                ? "$inn_stores_paste_nothing"
                : string.Format(Localization.instance.Localize("$inn_stores_paste"), _copied.Said));
            InnangardGui.Usable(_paste, _copied != null);

            bool quiet = ChestSortRules.LeftAlone(_container);
            string planLine = ChestPlan.WindowLine(_container);
            // Overrides for the origin line, where later ones win: a plan line, then the kept-out
            // line while the plan is on and the chest is not left alone, then left alone. A chest
            // left alone shows that line whatever came before.
            if (planLine.Length > 0) _origin.text = planLine;
            RefreshPlan();
            if (ChestSortRules.KeptOut(_container) && ChestPlan.OnFor(_container) && !quiet)
                _origin.text = Localization.instance.Localize("$inn_chestplan_kept_out_line");
            // A chest the player may set through the plan shows hand back in place of use
            // contents, and the reverse otherwise. Each is changed only when its visibility
            // differs.
            bool owns = ChestPlan.MaySet(_container);
            if (_handBack != null && _handBack.gameObject.activeSelf != owns)
                _handBack.gameObject.SetActive(owns);
            if (_anything != null && _anything.gameObject.activeSelf == owns)
                _anything.gameObject.SetActive(!owns);
            if (owns && _handBack != null) InnangardGui.Chosen(_handBack, !ChestSortRules.SetByPlayer(_container) && !ChestSortRules.KeptOut(_container));
            InnangardGui.Chosen(_mine, quiet);
            if (quiet) _origin.text = Localization.instance.Localize("$inn_stores_filter_is_left_alone");
            // Configured with no names is the outbox state, the same test used for the origin line
            // above.
            bool good = _wasConfigured && ChestSortRules.ReadItems(_container).Count == 0;
            InnangardGui.Chosen(_outbox, good);
            InnangardGui.Chosen(_catchAll, catchAll);
            if (_wholeHelp != null)
            {
                // The help text follows the same precedence as the tiles: left alone, outbox,
                // catch-all, plan-owned, then the general help. A changed text flags a remeasure,
                // since its height may change.
                string wholeHow = quiet ? "$inn_stores_filter_leave_alone_on"
                    : good ? "$inn_stores_filter_outbox_help"
                    : catchAll ? "$inn_stores_filter_catch_all_help"
                    : owns ? "$inn_chestplan_window_help"
                    : "$inn_stores_whole_help";
                string wholeHere = Localization.instance.Localize(wholeHow);
                if (_wholeHelp.text != wholeHere) { _wholeHelp.text = wholeHere; _remeasure = true; }
            }
            InnangardGui.Chosen(_anything, _kinds == 0 && !_wasConfigured && !catchAll);
            // Pick by name shows chosen for a stored list of names or while the list is open.
            InnangardGui.Chosen(_byHand, (_wasConfigured && !good) || _picking.gameObject.activeSelf);
            // Hand-picking below reserves what the list asks for; a window that did
            // not pick lets go of that and gives the height back to the whole, and
            // its footer row is shown only then: while the list is open the close
            // beside the chosen count already does what the footer's would.
            _slack.flexibleHeight = _picking.gameObject.activeSelf ? 0f : 1f;
            PaintCount();
            // The footer is shown exactly when the pick list is hidden. Visibility is changed, and
            // a remeasure flagged, only when the two are equal.
            if (_footer != null && _footer.activeSelf == _picking.gameObject.activeSelf)
            {
                _footer.SetActive(!_picking.gameObject.activeSelf);
                _remeasure = true;
            }
            // Remeasure has to run before Resize, which reads the column's preferred height.
            Remeasure();
            Resize();
        }

        /// <summary>What the window occupies besides the title and its parts: the backing's own frame.</summary>
        private const float FramingBars = 36f;

        /// <summary>Size the window to what it holds, within the screen.</summary>
        private void Resize()
        {
            RectTransform panel = _panel == null ? null : _panel.GetComponent<RectTransform>();
            if (panel == null || _column == null) return;
            float chrome = TitleHeight + FramingBars;
            // The content needs the column's preferred height plus the title and frame (40 + 36 =
            // 76).
            float needed = LayoutUtility.GetPreferredHeight(_column) + chrome;
            // While hand-picking below is open the window stands at least at its
            // first size and the list takes the rest.
            float height = _picking.gameObject.activeSelf ? Mathf.Max(PanelHeight, needed) : Mathf.Max(needed, LeastHeight);
            RectTransform frame = panel.parent as RectTransform;
            if (frame != null && frame.rect.height > 0f)
            {
                float scaleUp = Mathf.Max(_panel.transform.localScale.y, 0.01f);
                // Caps the height at 95% of the parent's height, measured in the panel's own
                // scale, and never below LeastHeight. For example, a parent 1080 tall at scale 1.2
                // caps the height at 1080 × 0.95 / 1.2 = 855, so an open list asking for 880 gets
                // 855.
                height = Mathf.Max(LeastHeight, Mathf.Min(height, frame.rect.height * 0.95f / scaleUp));
            }
            // Changes under 2 units are ignored, so refreshing every quarter second does not
            // resize the window over rounding noise.
            if (Mathf.Abs(height - _heightNow) < 2f) return;
            _heightNow = height;
            panel.sizeDelta = new Vector2(PanelWidth, height);
            InnangardGui.KeepOnScreen(panel);
            if (_picking.gameObject.activeSelf) StartCoroutine(ReportListHeight(height));
        }

        /// <summary>Log, one frame after the change, how tall the window and the hand-picked list are.</summary>
        private IEnumerator ReportListHeight(float frameHeight)
        {
            // Waits one frame so the list's rect reports the size applied in Resize.
            yield return null;
            if (_list != null && _picking != null && _picking.gameObject.activeSelf)
                Diagnostics.Log($"Innangard[stores]: sorting window {frameHeight:0} tall, hand-picked list {_list.rect.height:0} tall with {_choices.Count} name(s) on offer");
        }

        private void Flip(StockCategories.Kind kind)
        {
            if (_container == null) return;
            int bit = 1 << (int)kind;
            // Flips one kind's bit and sends the whole mask. For example, with _kinds 5, flipping
            // kind 2 (bit 4) leaves 1.
            _kinds = (_kinds & bit) != 0 ? _kinds & ~bit : _kinds | bit;
            ChestSortRules.RequestKinds(_container, _kinds);
            Paint(reorder: false);
            Refresh();
        }

        private string KindsNamed()
        {
            var named = new StringBuilder();
            foreach (StockCategories.Kind kind in StockCategories.Order)
            {
                if ((_kinds & (1 << (int)kind)) == 0) continue;
                // Names the chosen kinds in Order, separated by commas, localized.
                if (named.Length > 0) named.Append(", ");
                named.Append(Localization.instance.Localize(StockCategories.TitleKey(kind)));
            }
            return named.ToString();
        }

        /// <summary>The settlement intake this chest may join, for the local player.</summary>
        private SettlementIntake CurrentIntake()
        {
            Player player = Player.m_localPlayer;
            // Null when there is no local player or no chest. The intake section then shows its
            // warning.
            return player == null || _container == null ? null : SettlementIntake.CandidateFor(_container, player.GetPlayerID());
        }

        private void SaveLabel()
        {
            if (_container == null || _label == null) return;
            string now = ChestSortRules.CleanLabel(_label.text);
            // The label is cleaned first, so text that cleans to the stored label sends nothing
            // and says nothing.
            if (now == ChestSortRules.LabelOf(_container)) return;
            ChestSortRules.RequestLabel(_container, now);
            // An empty cleaned label reports the label as cleared; any other text reports the new
            // label.
            Say(now.Length > 0 ? string.Format(Localization.instance.Localize("$inn_stores_label_set"), now)
                : Localization.instance.Localize("$inn_stores_label_cleared"));
        }

        private void CopyRule()
        {
            if (_container == null) return;
            int kinds = ChestSortRules.KindsOf(_container);
            bool configured = ChestSortRules.IsConfigured(_container);
            HashSet<string> items = ChestSortRules.ReadItems(_container);
            bool catchAll = ChestSortRules.IsCatchAll(_container);
            // A snapshot of the chest's rule at the time of copying. Its Said text names the rule
            // for the paste button and the messages.
            _copied = new Copied { Kinds = kinds, Configured = configured, CatchAll = catchAll, Items = items,
                Said = catchAll ? Localization.instance.Localize("$inn_stores_filter_catch_all") : RuleWords(kinds, configured, items) };
            Say(string.Format(Localization.instance.Localize("$inn_stores_copied"), _copied.Said));
            Refresh();
        }

        private void PasteRule()
        {
            if (_container == null || _copied == null) return;
            ApplyRule(_container, _copied.Kinds, _copied.Configured, _copied.Items, _copied.CatchAll);
            // A fresh set is built, so picking names afterward does not change the copied rule.
            _selected = new HashSet<string>(_copied.Items, StringComparer.Ordinal);
            // The choices are rebuilt so every pasted name is offered, even names the player does
            // not know.
            Populate(BuildChoices(_container, _selected));
            Say(string.Format(Localization.instance.Localize("$inn_stores_pasted"), _copied.Said));
            Refresh();
        }

        /// <summary>Give a chest a rule: the catch-all, the kinds, or the names.</summary>
        internal static void ApplyRule(Container container, int kinds, bool configured, IEnumerable<string> items, bool catchAll = false)
        {
            // Only one part of a rule is sent, in order: catch-all, then kinds, then names. A
            // copied kind rule is therefore pasted as kinds only.
            if (catchAll) ChestSortRules.RequestCatchAll(container);
            else if (kinds != 0) ChestSortRules.RequestKinds(container, kinds);
            else ChestSortRules.RequestSet(container, items, configured, false);
        }

        private static string RuleWords(int kinds, bool configured, HashSet<string> items)
        {
            if (kinds != 0)
                return ChestLabels.Cut(StockCategories.Order.Where(kind => (kinds & (1 << (int)kind)) != 0)
                    .Select(kind => Localization.instance.Localize(StockCategories.TitleKey(kind))));
            if (!configured) return Localization.instance.Localize("$inn_stores_filter_use_contents");
            if (items.Count == 0) return Localization.instance.Localize("$inn_stores_filter_outbox");
            // Names are made readable and sorted before ChestLabels.Cut joins them.
            return ChestLabels.Cut(items.Select(ChestLabels.Pretty).OrderBy(name => name));
        }

        /// <summary>Ask the settlement for this chest to take in for these roles.</summary>
        private void RequestIntake(IntakeRoles roles, bool said)
        {
            SettlementIntake intake = CurrentIntake();
            // With no intake or no chest, nothing is requested and nothing is said.
            if (intake == null || _container == null) return;
            intake.Request(_container, roles);
            if (said) Say("$inn_stores_intake_saved");
        }

        // --- picking

        /// <summary>Mark the chosen names; reordering moves them to the front and
        /// scrolls the list back to the top.</summary>
        private void Paint(bool reorder)
        {
            if (reorder)
            {
                int place = 0;
                foreach (ItemChoice choice in _choices)
                {
                    // Two passes over _choices, which BuildChoices sorted by name, put the picked
                    // buttons first and the rest after, each group in its original order. For
                    // example, with A, B and C where only C is picked, the order becomes C, A, B.
                    if (_selected.Contains(choice.SharedName)) choice.Button.transform.SetSiblingIndex(place++);
                }
                foreach (ItemChoice choice in _choices)
                {
                    if (!_selected.Contains(choice.SharedName)) choice.Button.transform.SetSiblingIndex(place++);
                }
            }
            foreach (ItemChoice choice in _choices) InnangardGui.Chosen(choice.Button, _selected.Contains(choice.SharedName));
            PaintCount();
            // Reordering can leave the view in the middle of the list, so it is scrolled back to
            // the top a frame later.
            if (reorder) StartCoroutine(ScrollToTop());
        }

        private void PaintCount()
        {
            if (_chosenCount == null) return;
            string text = string.Format(Localization.instance.Localize("$inn_stores_filter_chosen"), _selected.Count);
            // Counts as saved only when the chest is configured and its stored names equal the
            // selection exactly. For example, stored {Wood} with {Wood, Stone} picked adds the
            // not-saved note.
            bool saved = _container != null && ChestSortRules.IsConfigured(_container)
                && ChestSortRules.ReadItems(_container).SetEquals(_selected);
            _chosenCount.text = saved ? text : text + "  <color=#B8AD99>" + Localization.instance.Localize("$inn_stores_filter_not_saved") + "</color>";
        }

        private void Sort()
        {
            // Buttons that do not match the trimmed search are hidden. The no-match note shows
            // when nothing is shown, which includes an empty list.
            string looking = _search == null ? string.Empty : _search.text.Trim();
            int shown = 0;
            foreach (ItemChoice choice in _choices)
            {
                bool match = Matches(choice, looking);
                if (choice.Button.gameObject.activeSelf != match) choice.Button.gameObject.SetActive(match);
                if (match) shown++;
            }
            _noMatch.gameObject.SetActive(shown == 0);
        }

        private static bool Matches(ItemChoice choice, string looking)
        {
            // Blank text matches everything. Otherwise the match is a case-insensitive substring
            // of either the shown name or the shared name.
            if (string.IsNullOrWhiteSpace(looking)) return true;
            return choice.DisplayName.IndexOf(looking, StringComparison.OrdinalIgnoreCase) >= 0
                || choice.SharedName.IndexOf(looking, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SelectPresentMaterials()
        {
            // Only adds names. With no chest or inventory, the selection is left unchanged.
            Inventory inventory = _container?.GetInventory();
            if (inventory == null) return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (ChestSortRules.IsSortable(item)) _selected.Add(item.m_shared.m_name);
            }
        }

        /// <summary>The names the player knows, has chosen or has in the chest, plus anything
        /// in the chest the item database lacks.</summary>
        private static List<ItemChoice> BuildChoices(Container container, HashSet<string> selected)
        {
            // The names to offer are the picked names, the player's known materials and the names
            // in the chest. Names outside this set are never offered.
            var wanted = new HashSet<string>(selected, StringComparer.Ordinal);
            Player player = Player.m_localPlayer;
            if (player != null) wanted.UnionWith(player.m_knownMaterial);
            Inventory inventory = container.GetInventory();
            if (inventory != null) wanted.UnionWith(inventory.GetAllItems().Where(item => item != null).Select(item => item.m_shared.m_name));

            var found = new List<ItemChoice>();
            // With no item database, nothing is offered at all, not even the chest's own items.
            if (ObjectDB.instance == null) return found;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab?.GetComponent<ItemDrop>();
                ItemDrop.ItemData data = drop == null ? null : drop.m_itemData;
                // Only sortable database items whose shared name is wanted become choices.
                if (!ChestSortRules.IsSortable(data) || !wanted.Contains(data.m_shared.m_name)) continue;
                found.Add(new ItemChoice { SharedName = data.m_shared.m_name,
                    DisplayName = Localization.instance.Localize(data.m_shared.m_name), Icon = data.GetIcon() });
            }
            var known = new HashSet<string>(found.Select(choice => choice.SharedName), StringComparer.Ordinal);
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // known.Add fails for names already offered, so only chest items missing from
                    // the database are added here, each once, using the chest's own data.
                    if (!ChestSortRules.IsSortable(item) || !known.Add(item.m_shared.m_name)) continue;
                    found.Add(new ItemChoice { SharedName = item.m_shared.m_name,
                        DisplayName = Localization.instance.Localize(item.m_shared.m_name), Icon = item.GetIcon() });
                    Diagnostics.Log($"Innangard[stores]: {item.m_shared.m_name} is in the chest but not in the item database; offered from the chest itself");
                }
            }
            // Several prefabs can share one name, so each name keeps its first entry. The list is
            // then sorted by shown name, which Paint relies on for its order.
            return found.GroupBy(choice => choice.SharedName).Select(group => group.First())
                .OrderBy(choice => choice.DisplayName).ToList();
        }

        // --- plumbing

        /// <summary>An empty UI box filling <paramref name="parent"/>.</summary>
        private static RectTransform Child(string name, Transform parent)
        {
            // Layer 5 is Unity's UI layer. Fill stretches the new box over its parent.
            var go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.localScale = Vector3.one;
            InnangardGui.Fill(rt);
            return rt;
        }

        /// <summary>
        /// One offered name. Button is filled in by Populate, and Sort and Paint read SharedName
        /// and DisplayName.
        /// </summary>
        private sealed class ItemChoice
        {
            internal string SharedName;
            internal string DisplayName;
            internal Sprite Icon;
            internal Button Button;
        }

        /// <summary>
        /// A rule snapshot taken by CopyRule. Items is the set ReadItems returned at copy time.
        /// </summary>
        private sealed class Copied
        {
            internal int Kinds;
            internal bool Configured, CatchAll;
            internal HashSet<string> Items;
            internal string Said;
        }

        /// <summary>[E] with the modifier held, on a chest the local player may configure and
        /// the chest plan manages here, opens this window; anything else is left to the game.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class OpenPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
            {
                // Held interactions and characters other than the local player go on to the game's
                // own Interact.
                if (hold || !(character is Player player && player == Player.m_localPlayer)) return true;
                // The window takes over only with the modifier held, on a chest the player may
                // configure that the chest plan manages here.
                if (!ModifierHeld() || !ChestSortRules.CanConfigure(__instance, player.GetPlayerID(), false)
                    || !ChestPlan.ManagedHere(__instance)) return true;
                ChestSortPanel.Toggle(__instance);
                __result = true;
                // Returning false skips the game's Interact, and __result true reports the use as
                // handled.
                return false;
            }

            /// <summary>Whether the modifier key is held.</summary>
            private static bool ModifierHeld() => InnInput.ModifierHeld();
        }
    }
}
