using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Innangard.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>
    /// In-game faces for what a chest does.
    ///
    /// Hold the modifier (see <see cref="InnInput.ModifierHeld"/>) and use a chest, and it
    /// opens <b>its own</b> window with that one chest's rule on it rather than the list
    /// of every chest at once.
    ///
    /// What it shows of the chest:
    ///
    /// which settlers it is offered to, through <see cref="SettlementIntake"/>.
    ///
    /// its own rule for what stays in it, and its label.
    ///
    /// Keep and Close for the names picked by hand.
    /// </summary>
    internal sealed class ChestSortPanel : MonoBehaviour
    {
        private sealed class ItemChoice
        {
            // The name things actually go by, which is what the rule stores, and the
            // label for it. Searching finds either.
            internal string SharedName;
            internal string DisplayName;
            internal Sprite Icon;
            internal Button Button;
        }

        internal static void Toggle(Container container)
        {
            if (_instance == null)
            {
                GameObject host = InnangardPlugin.Instance != null ? InnangardPlugin.Instance.gameObject : null;
                // Without the plugin's object there is nothing to hang the component on, so the
                // use does nothing.
                if (host == null) { return; }
                _instance = host.AddComponent<ChestSortPanel>();
            }

            // Using the same chest again shuts the window, and any other chest is opened in its
            // place.
            if (_instance._container == container) { _instance.Close(); return; }
            _instance.Open(container);
        }

        // A chest that has been chosen items and a chest that has not been looked at since
        // it was built are different things, so the writer is handed what the rule means
        // instead of guessing at the state.
        internal static void ApplyRule(Container container, int kinds, bool configured, IEnumerable<string> items,
                                      bool catchAll = false)
        {
            // Catch-all is checked first and returns, so kinds and items on the same copy are
            // dropped for it.
            if (catchAll)
            {
                // Nothing else rides along with this, the word has to get there whole.
                ChestSortRules.RequestCatchAll(container);
                return;
            }
            // Kinds win over the item list, and an empty list with configured set is an outbox
            // rather than nothing.
            if (kinds != 0)
            {
                // Nothing else rides along with this, because a chest that was handed kinds
                // has no by-hand pick for the writer to preserve.
                ChestSortRules.RequestKinds(container, kinds);
            }
            else
            {
                ChestSortRules.RequestSet(container, items, configured, false);
            }
        }

        private static string RuleWords(int kinds, bool configured, HashSet<string> items)
        {
            if (kinds != 0)
            {
                // Bit n of kinds stands for the kind whose value is n, so kinds 5 lights the kinds
                // of value 0 and 2, named in settlement order.
                return ChestLabels.Cut(StockCategories.Order.Where(kind => (kinds & (1 << (int)kind)) != 0)
                                                           .Select(kind => Localization.instance.Localize(StockCategories.TitleKey(kind))));
            }

            // Not configured means the chest follows its contents, which is also what a rule with
            // no kinds and no items says.
            if (!configured) { return Localization.instance.Localize("$inn_stores_filter_use_contents"); }
            // Configured with no names is the outbox.
            if (items.Count == 0) { return Localization.instance.Localize("$inn_stores_filter_outbox"); }
            return ChestLabels.Cut(items.Select(ChestLabels.Pretty).OrderBy(name => name));
        }

        private const float PanelWidth = 780f;
        // The height the window opens at while names are being picked by hand. It still
        // shrinks on a screen that cannot hold it, see <see cref="Resize"/>.
        private const float PanelHeight = 880f;
        private const float LeastHeight = 260f;
        private const float TitleHeight = 40f;
        private const float Edge = 14f;
        private const float Gap = 8f;
        private const float MaxUseDistance = 10f;
        private const float BetweenRefreshes = 0.25f;

        // Rows on the by-hand list, and the least height the list itself is given.
        private const float ItemButtonHeight = 34f;
        private const float ListLeastHeight = 160f;
        private const float IconSize = 28f;

        private static ChestSortPanel _instance;

        private Container _container;
        private GameObject _panel;
        private bool _blocking;
        private float _nextRefresh;
        private bool _wasConfigured;

        private static readonly (IntakeRoles Role, string Key)[] IntakeChoices =
        {
            (IntakeRoles.Lumberjack, "$inn_trade_lumberjack"),
            (IntakeRoles.Miner, "$inn_trade_miner"),
            (IntakeRoles.Farmer, "$inn_trade_farmer"),
            (IntakeRoles.Forager, "$inn_trade_forager"),
            (IntakeRoles.Hunter, "$inn_trade_hunter"),
            (IntakeRoles.Fisherman, "$inn_role_fisherman"),
            (IntakeRoles.Cook, "$inn_trade_cook"),
            (IntakeRoles.Builder, "$inn_role_builder"),
            (IntakeRoles.Guard, "$inn_trade_guard"),
            (IntakeRoles.Follower, "$inn_trade_follower"),
            (IntakeRoles.Smith, "$inn_trade_smith")
        };
        private Text _intakeState;
        private Text _intakeNoFrithstone;
        private RectTransform _intakeControls;
        private Button _intakeRemove;
        private Button _intakeAll;
        private readonly List<Button> _roleButtons = new List<Button>();

        private static SettlerRole TradeOf(IntakeRoles role)
        {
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
        private Text _origin;
        private InputField _search;
        private RectTransform _grid;
        private Text _noMatch;
        private Text _chosenCount;

        // The ways a chest can be set up, lit for the one in force.
        private Button _anything;
        private Button _byHand;
        private Button _outbox;
        private Button _catchAll;

        private readonly List<Button> _kindButtons = new List<Button>();
        private HashSet<string> _selected = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<ItemChoice> _choices = new List<ItemChoice>();

        // The leave-alone switch and the line that says what it does.
        private Button _mine;
        private Text _mineHelp;

        private float _heightNow = -1f;
        private float _scaledAt = -1f;

        // The by-hand part, which only exists while somebody has chosen to pick names
        // rather than move a kind of stock.
        private RectTransform _picking;

        // The crafts a chest can be offered to, shown on demand.
        private RectTransform _intakeGrid;
        private Button _intakeChoose;
        private bool _showingCrafts;

        // What the chest is for, one bit each in settlement order. 0 is none.
        private int _kinds;

        // What the chest is called. An InputField rather than the search because this one
        // is the kind a person types into once and keeps.
        private InputField _label;

        // The rule the chest is carrying, not just its kinds, set to the contents, set
        // items, or nothing at all. Pasting goes through the same door, so copying a rule
        // onto a second chest keeps doing what the first one was told to rather than
        // quietly turning a chest configured to nothing into one that moves everything.
        private sealed class Copied
        {
            internal int Kinds;
            internal bool Configured;
            internal bool CatchAll;
            internal HashSet<string> Items;
            internal string Said;
        }
        private static Copied _copied;

        private Button _paste;
        private GameObject _footer;
        private RectTransform _list;
        private ScrollRect _scroll;
        private RectTransform _column;
        private bool _remeasure;
        private LayoutElement _slack;

        private void Awake()
        {
            // GuiManager hands custom interfaces a fresh canvas whenever the game's interface
            // is torn down and built again, so a window built on the old one has to be let go.
            GUIManager.OnCustomGUIAvailable += Forget;
        }

        private void OnDestroy()
        {
            GUIManager.OnCustomGUIAvailable -= Forget;
            Release();
            // Clears the static only if it is this one, so a newer instance is not lost.
            if (_instance == this) { _instance = null; }
        }

        /// <summary>
        /// The interface this was built under has been thrown away, and a window on it is not
        /// allowed out. Holding onto one would both build against a dead canvas the next time
        /// something opens and keep the mouse off the game until somebody noticed.
        /// </summary>
        private void Forget()
        {
            // Nothing is destroyed, it lives on the thrown-away canvas, and Build sees the null
            // and makes a new one.
            _panel = null;
            _heightNow = -1f;
            _container = null;

            // Built against the canvas that has just been thrown away.
            _choices.Clear();
            _roleButtons.Clear();
            _kindButtons.Clear();

            // Built at the scale of the canvas that has just been thrown away, so the next
            // panel is scaled again.
            _scaledAt = -1f;

            Release();
        }

        private void Open(Container container)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            // The same check as the patch, repeated since Toggle can also be reached without it.
            if (!ChestSortRules.CanConfigure(container, player.GetPlayerID())) { return; }

            try
            {
                // Build must succeed before the chest is stored, or Update would run on a chest
                // with no window.
                if (!Build()) { return; }
                _container = container;
                FrithLore.Tell("inn_lore_chest");
                _wasConfigured = ChestSortRules.IsConfigured(container);
                _kinds = ChestSortRules.KindsOf(container);

                _selected = ChestSortRules.ReadItems(container);
                Populate(BuildChoices(container, _selected));
                _search.text = string.Empty;
                _label.text = ChestSortRules.LabelOf(container);
                // The picking part starts open only for a chest already configured, and Refresh
                // then shows it as by-hand or outbox.
                _picking.gameObject.SetActive(_wasConfigured);

                // The crafts are almost always not what is wanted on a chest, and when they are the
                // roles button shows that they are on rather than wanting a second thing that says so.
                _showingCrafts = false;

                _remeasure = true;
                _panel.SetActive(true);
                Block();
                Refresh();
            }
            catch (Exception exception)
            {
                // Losing the window to a layout fault is tolerable. Losing the whole frame to it
                // is not.
                Jotunn.Logger.LogError("Innangard[stores]: the sorting window failed to open: " + exception);
                Close();
            }
        }

        private void Close()
        {
            // A name that is not written down is gone.
            SaveLabel();
            _container = null;
            if (_panel != null) { _panel.SetActive(false); }
            // Release does nothing unless Block ran, so Close is safe to call twice or from a
            // failed Open.
            Release();
        }

        // The blocking is the reason this is not left open the way a menu is. An open window
        // that still behaves like the game lets clicks fly into the world and walks the player
        // off where the container is not within reach.
        private void Block()
        {
            if (_blocking) { return; }
            _blocking = true;
            GUIManager.BlockInput(true);
        }

        private void Release()
        {
            if (!_blocking) { return; }
            _blocking = false;
            GUIManager.BlockInput(false);
        }

        private void Update()
        {
            // Closed or never opened, so there is nothing to keep or check.
            if (_container == null) { return; }
            Player player = Player.m_localPlayer;
            // Closing on distance, on the chest going inactive or on Escape keeps a window from
            // outliving the chest it edits.
            if (player == null || !_container.gameObject.activeInHierarchy ||
                Vector3.Distance(player.transform.position, _container.transform.position) > MaxUseDistance ||
                Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            // A window that is open for longer than a second
            // needs the mouse to be the game's, not to be waiting for it to come back.
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;

            // Refreshed four times a second at most, on unscaled time so a paused game still
            // refreshes.
            if (Time.unscaledTime < _nextRefresh) { return; }
            // The rule can change from elsewhere, so this cannot wait for somebody to touch
            // the panel.
            _nextRefresh = Time.unscaledTime + BetweenRefreshes;
            Refresh();
        }

        // Built the way the crafting windows are, on the game's own wood panel rather than
        // as a whole interface - centred, since the container is in front of the player.
        //
        // Built once and kept: created on the first use, then only switched on and off.
        private bool Build()
        {
            if (_panel != null) { return true; }

            Transform parent = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
            if (parent == null || GUIManager.Instance == null) { return false; }

            _panel = GUIManager.Instance.CreateWoodpanel(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                PanelWidth, PanelHeight);
            if (_panel == null) { return false; }
            _panel.name = "inn_chest_panel";

            // The title and the closer sit across the whole panel. Everything inside sits
            // down below them, and the body is where the rest is built.
            RectTransform title = Child("inn_chest_title", _panel.transform);
            title.anchorMin = new Vector2(0f, 1f);
            title.anchorMax = new Vector2(1f, 1f);
            title.pivot = new Vector2(0.5f, 1f);
            title.anchoredPosition = new Vector2(0f, -Edge);
            title.sizeDelta = new Vector2(-2f * Edge, TitleHeight);
            InnangardGui.Fill(InnangardGui.Write(title, Localization.instance.Localize("$inn_stores_filter_title"), 22,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter).rectTransform);

            GameObject closeButton = GUIManager.Instance.CreateButton("x", _panel.transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -30f), 32f, 32f);
            closeButton.GetComponent<Button>().onClick.AddListener(Close);

            // One column, laid out by a VerticalLayoutGroup rather than positioned by hand, so
            // the position of each part is a consequence of what is in the column.
            RectTransform body = Child("inn_chest_body", _panel.transform);
            body.offsetMin = new Vector2(Edge, Edge);
            body.offsetMax = new Vector2(-Edge, -(Edge + TitleHeight + Gap));
            RectTransform column = InnangardGui.Stack(body, Gap, false,
                TextAnchor.UpperLeft, fillWidth: true);
            _column = column;

            BuildNaming(column);
            BuildIntake(column);
            BuildFilter(column);

            // The by-hand part is what grows with the window, and inside it the list does.
            Flexible(column, _picking.gameObject);
            Flexible(_picking, _list.gameObject);
            // The list's floor is set after Flexible, which clears it to 0 for the growing child.
            _list.GetComponent<LayoutElement>().minHeight = ListLeastHeight;
            return true;
        }

        /// <summary>
        /// Lays the window out again once its children have been turned on or off.
        ///
        /// Two passes rather than one, because the second rebuild is what pushes the change up
        /// through groups that were stale at the same time.
        /// </summary>
        private void Remeasure()
        {
            // Forcing the canvas first sends the bounds to the transforms, and the rebuild then
            // lays the group out.
            if (!_remeasure || _column == null) { return; }
            _remeasure = false;
            UnityEngine.Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_column);

            UnityEngine.Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_column);
        }

        /// <summary>
        /// Gives the one child that should take what is left the flexible height and no floor,
        /// and keeps every other child at its own height.
        /// </summary>
        private static void Flexible(RectTransform column, GameObject grows)
        {
            for (int i = 0; i < column.childCount; i++)
            {
                GameObject child = column.GetChild(i).gameObject;
                LayoutElement element = child.GetComponent<LayoutElement>() ?? child.AddComponent<LayoutElement>();
                element.flexibleHeight = child == grows ? 1f : 0f;
                // The growing child loses its floor so it can shrink to what is left. Others keep
                // whatever floor they had.
                element.minHeight = child == grows ? 0f : element.minHeight;
            }
        }

        // Which settlers this chest is offered to.
        private void BuildIntake(RectTransform column)
        {
            RectTransform card = InnangardGui.Card(InnangardGui.Section(column, "$inn_stores_intake_section"), 4f);
            InnangardGui.Note(card, Localization.instance.Localize("$inn_stores_intake_help"));
            _intakeNoFrithstone = InnangardGui.Note(card, Localization.instance.Localize("$inn_stores_intake_no_frithstone"));
            _intakeNoFrithstone.color = InnangardGui.Warning;

            _intakeControls = InnangardGui.Stack(card, 4f, fillWidth: true);
            Innangard.UI.RowWidget state = InnangardGui.Row(_intakeControls, string.Empty, 32f);
            _intakeState = state.Label;
            _intakeAll = state.Button("$inn_stores_intake_all", 130f, () => { _showingCrafts = false; RequestIntake(IntakeRoles.All, true); });
            _intakeRemove = state.Button("$inn_stores_intake_remove", 190f, () => { _showingCrafts = false; RequestIntake(IntakeRoles.None, false); });
            _intakeChoose = state.Button("$inn_stores_intake_choose", 170f, () => { _showingCrafts = !_showingCrafts; _remeasure = true; Refresh(); });
            _intakeGrid = InnangardGui.Grid(_intakeControls, 3, 190f, 30f);
            for (int i = 0; i < IntakeChoices.Length; i++)
            {
                IntakeRoles which = IntakeChoices[i].Role;
                _roleButtons.Add(InnangardGui.Press(_intakeGrid, Localization.instance.Localize(IntakeChoices[i].Key), 190f, 30f, () =>
                {
                    SettlementIntake intake = CurrentIntake();
                    if (intake != null && _container != null)
                    {
                        IntakeRoles now = intake.RolesOf(_container);
                        // Toggles one craft on top of what the chest is already offered to, read
                        // fresh from the intake rather than from the buttons.
                        intake.Request(_container, (now & which) != 0 ? now & ~which : now | which);
                    }
                }));
            }
        }

        private void BuildNaming(RectTransform column)
        {
            Innangard.UI.RowWidget row = InnangardGui.Row(column, "$inn_stores_label", ItemButtonHeight);
            GameObject field = GUIManager.Instance.CreateInputField(row.Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, Localization.instance.Localize("$inn_stores_label_placeholder"), 16, 320f, IconSize);
            LayoutElement element = field.AddComponent<LayoutElement>();
            element.preferredWidth = 320f;
            element.minWidth = 320f;
            element.flexibleWidth = 0f;
            element.preferredHeight = IconSize;
            _label = field.GetComponent<InputField>();
            // Labels are capped at 32 characters, before CleanLabel trims them further.
            _label.characterLimit = 32;

            // Saved when the field is left rather than each letter.
            _label.onEndEdit.AddListener(_ => SaveLabel());
            row.Button("×", 32f, () => { _label.text = string.Empty; _label.DeactivateInputField(); SaveLabel(); });
        }

        private void BuildFilter(RectTransform column)
        {
            Innangard.UI.RowWidget copying = InnangardGui.Row(column, string.Empty, 32f);
            copying.Button("$inn_stores_copy", 200f, CopyRule);
            _paste = copying.Button("$inn_stores_paste_nothing", 360f, PasteRule);

            // What this single chest is for.
            _origin = InnangardGui.Title(column, string.Empty);
            InnangardGui.Note(column, Localization.instance.Localize("$inn_stores_filter_help"));

            // A chest keeps every kind it has been handed, so several can be lit at once.
            RectTransform grid = InnangardGui.Grid(column, columns: 3, width: 190f, height: 30f);
            foreach (StockCategories.Kind kind in StockCategories.Order)
            {
                StockCategories.Kind mine = kind;
                _kindButtons.Add(InnangardGui.Press(grid, Localization.instance.Localize(StockCategories.TitleKey(kind)),
                    width: 190f, height: 30f, onClick: () => Flip(mine)));
            }

            InnangardGui.Note(column, Localization.instance.Localize("$inn_stores_filter_several_kinds"));

            // Which of those is in force being redrawn, not whether one of them was
            // pressed, see Refresh.
            Innangard.UI.RowWidget modes = InnangardGui.Row(column, string.Empty, 32f);
            _anything = modes.Button("$inn_stores_filter_use_contents", 240f, () =>
            {
                if (_container != null)
                {
                    // No configured bit and no item names, return the chest to using what is in it.
                    ChestSortRules.RequestSet(_container, Array.Empty<string>(), false, false);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$inn_stores_filter_back_to_auto");
                }
                Close();
            });
            _byHand = modes.Button("$inn_stores_filter_by_name", 240f, () =>
            {
                // Shown by the button rather than held, this is a thing you do once
                // with a chest rather than a state you hold down.
                bool show = !_picking.gameObject.activeSelf;
                // Pre-ticking happens only for a chest that has no rule yet and nothing picked, so
                // opening the part never overwrites a rule or a pick already made.
                if (show && _container != null && _selected.Count == 0 &&
                    !ChestSortRules.IsConfigured(_container) && !ChestSortRules.IsForKinds(_container))
                {
                    // Turning this on has to make the chest keep what it already has, see
                    // SelectPresentMaterials.
                    SelectPresentMaterials();
                    Paint();
                }
                _picking.gameObject.SetActive(show);
                _remeasure = true;
                Refresh();
            });

            // The outbox: a configured chest carrying no items, kinds or catch-all lets its
            // crew put finished output into it and touches nothing it was not given.
            Innangard.UI.RowWidget outbox = InnangardGui.Row(column, string.Empty, 32f);
            _outbox = outbox.Button("$inn_stores_filter_outbox", 300f, () =>
            {
                if (_container != null)
                {
                    ChestSortRules.RequestSet(_container, Array.Empty<string>(), true, false);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$inn_stores_filter_outbox_set");
                }
                Close();
            });
            InnangardGui.Note(column, Localization.instance.Localize("$inn_stores_filter_outbox_help"));

            // The catch-all. Not a chest kind and not derived from contents.
            Innangard.UI.RowWidget catchAll = InnangardGui.Row(column, string.Empty, 32f);
            _catchAll = catchAll.Button("$inn_stores_filter_catch_all", 300f, () =>
            {
                if (_container != null)
                {
                    ChestSortRules.RequestCatchAll(_container);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$inn_stores_filter_catch_all_set");
                }
                Close();
            });
            InnangardGui.Note(column, Localization.instance.Localize("$inn_stores_filter_catch_all_help"));

            // The ways above are what a chest IS, this one is about keeping it private, so
            // they are kept apart.
            RectTransform mine = InnangardGui.Section(column, "$inn_stores_private_section");
            Innangard.UI.RowWidget leaveAlone = InnangardGui.Row(mine, string.Empty, 32f);
            _mine = leaveAlone.Button("$inn_stores_filter_leave_alone", 300f, () =>
            {
                if (_container != null)
                {
                    bool on = !ChestSortRules.LeftAlone(_container);
                    ChestSortRules.RequestLeaveAlone(_container, on);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, on ? "$inn_stores_filter_left_alone" : "$inn_stores_filter_shared_again");
                }
                Close();
            });

            // Says what the button is going to do before it is pressed, not after.
            _mineHelp = InnangardGui.Note(mine, Localization.instance.Localize("$inn_stores_filter_leave_alone_help"));

            _picking = InnangardGui.Stack(column, Gap, fillWidth: true);

            // The search and its own clear button on the right end.
            Innangard.UI.RowWidget searching = InnangardGui.Row(_picking, "$inn_stores_sort_search", ItemButtonHeight);
            GameObject field = GUIManager.Instance.CreateInputField(searching.Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, string.Empty, 16, 320f, IconSize);
            LayoutElement element = field.AddComponent<LayoutElement>();
            element.preferredWidth = 320f;
            element.minWidth = 320f;
            element.flexibleWidth = 0f;
            element.preferredHeight = IconSize;
            _search = field.GetComponent<InputField>();
            _search.characterLimit = 24;
            _search.onValueChanged.AddListener(_ => Sort());
            searching.Button("×", 32f, () => { _search.text = string.Empty; _search.DeactivateInputField(); Sort(); });

            Innangard.UI.RowWidget bulk = InnangardGui.Row(_picking, string.Empty, ItemButtonHeight);
            bulk.Button("$inn_stores_filter_from_inside", 280f, () =>
            {
                int before = _selected.Count;
                SelectPresentMaterials();
                Paint();

                Diagnostics.Log($"Innangard[stores]: took the list from the chest - {_selected.Count - before} " +
                                $"new name(s), {_selected.Count} chosen, {_choices.Count} row(s) on offer");
            });
            bulk.Button("$inn_stores_filter_start_over", 150f, () => { _selected.Clear(); Paint(); });

            // The list is the rest of the panel's height, and only the rows in view are drawn.
            RectTransform content = InnangardGui.Scroller(_picking, 4f);
            _scroll = content.GetComponentInParent<ScrollRect>();
            _list = _scroll != null ? _scroll.GetComponent<RectTransform>() : content;

            // The part of the scroller that sits directly in the by-hand column is the one
            // that takes the flexible height.
            Transform scroller = content;
            // The scroller may be nested under wrappers, so it climbs to the ancestor that sits
            // directly in the picking column, the one Flexible will find.
            while (scroller.parent != null && scroller.parent != _picking) { scroller = scroller.parent; }

            // This replaces the value set just above, so _list is the direct child of the picking
            // column.
            _list = scroller as RectTransform;

            // One button per row rather than two rows per item.
            _grid = InnangardGui.Grid(content, columns: 3, width: 240f, height: ItemButtonHeight);
            _noMatch = InnangardGui.Note(content, Localization.instance.Localize("$inn_stores_filter_no_match"));

            // The changes-made summary. "Keep" writes what is ticked and shuts.
            Innangard.UI.RowWidget keeping = InnangardGui.Row(_picking, string.Empty, 36f);
            _chosenCount = keeping.Label;
            keeping.Button("$inn_stores_filter_keep", 160f, () =>
            {
                if (_container != null)
                {
                    ChestSortRules.RequestSet(_container, _selected, true, false);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$inn_stores_filter_kept");
                }
                Close();
            });
            keeping.Button("$inn_tend_close", 90f, Close);

            // Where what is left over goes while the by-hand part is closed.
            RectTransform slack = Child("inn_chest_slack", column);
            _slack = slack.gameObject.AddComponent<LayoutElement>();
            _slack.minHeight = 0f;
            _slack.preferredHeight = 0f;
            Innangard.UI.RowWidget footer = InnangardGui.Row(column, string.Empty, 36f);
            footer.Button("$inn_tend_close", 90f, Close);

            // Switched on and off at every refresh, the by-hand part carries its own close.
            _footer = footer.Root.gameObject;
        }

        private void Populate(List<ItemChoice> choices)
        {
            // Cleared in reverse, so removing children does not shift the ones still to come.
            for (int i = _grid.childCount - 1; i >= 0; i--)
            {
                Destroy(_grid.GetChild(i).gameObject);
            }

            _choices.Clear();
            foreach (ItemChoice choice in choices)
            {
                ItemChoice mine = choice;
                mine.Button = InnangardGui.Press(_grid, choice.DisplayName, 240f, ItemButtonHeight, () =>
                {
                    // Remove returning false means the name was not picked, so one press flips it
                    // either way.
                    if (!_selected.Remove(mine.SharedName)) { _selected.Add(mine.SharedName); }
                    Paint();
                });
                IconOn(mine.Button, choice.Icon);
                _choices.Add(mine);
            }

            Sort();
            Paint();
            StartCoroutine(ScrollToTop());
        }

        /// <summary>
        /// Redraws what the chest's rule is right now, and sizes the panel around it.
        /// </summary>
        private void Refresh()
        {
            if (_container == null || _panel == null)
            {
                return;
            }

            float scale = InnGuiSkin.Scale;
            // Rescaled only when the skin scale changes, and _scaledAt of -1 forces it on the
            // first open and after a new canvas.
            if (!Mathf.Approximately(scale, _scaledAt))
            {
                _scaledAt = scale;
                _panel.transform.localScale = Vector3.one * scale;
            }

            SettlementIntake intake = CurrentIntake();
            bool intakeOffered = intake != null;
            _intakeNoFrithstone.gameObject.SetActive(!intakeOffered);
            _intakeControls.gameObject.SetActive(intakeOffered);
            if (intakeOffered)
            {
                IntakeRoles roles = intake.RolesOf(_container);
                bool any = roles != IntakeRoles.None;
                bool all = roles == IntakeRoles.All;
                _intakeState.text = Localization.instance.Localize(any ? "$inn_stores_intake_current"
                                                                        : "$inn_stores_intake_available");
                _intakeRemove.gameObject.SetActive(any);
                InnangardGui.Chosen(_intakeAll, all);

                // The crafts are the rare choice and closed by default, but not after somebody has
                // already picked one, which would read as "Remove" failing to remove it.
                bool crafts = any && !all;
                // Either the person opened the list, or the chest is offered to some but not all
                // crafts, which keeps the picked ones in view.
                bool expand = _showingCrafts || crafts;
                if (_intakeGrid.gameObject.activeSelf != expand)
                {
                    _intakeGrid.gameObject.SetActive(expand);
                    _remeasure = true;
                }
                // With crafts already picked the list stays open, so the button that opens it is
                // hidden.
                _intakeChoose.gameObject.SetActive(!crafts);
                for (int i = 0; i < _roleButtons.Count && i < IntakeChoices.Length; i++)
                {
                    InnangardGui.Chosen(_roleButtons[i], (roles & IntakeChoices[i].Role) != 0);
                    // A craft the settlement does not offer is shown but cannot be pressed.
                    InnangardGui.Usable(_roleButtons[i], SettlerRoles.Offered(TradeOf(IntakeChoices[i].Role)));
                }
            }

            _kinds = ChestSortRules.KindsOf(_container);
            _wasConfigured = ChestSortRules.IsConfigured(_container);
            bool catchAll = ChestSortRules.IsCatchAll(_container);

            // What this chest is actually for.
            _origin.text = catchAll
                ? Localization.instance.Localize("$inn_stores_filter_is_catch_all")
                : _kinds != 0
                ? string.Format(Localization.instance.Localize("$inn_stores_filter_of_a_kind"), KindsNamed())
                : Localization.instance.Localize(_wasConfigured
                    ? (ChestSortRules.ReadItems(_container).Count == 0
                        ? "$inn_stores_filter_is_outbox"
                        : "$inn_stores_filter_by_hand")
                    : "$inn_stores_filter_from_contents");

            for (int i = 0; i < _kindButtons.Count && i < StockCategories.Order.Length; i++)
            {
                InnangardGui.Chosen(_kindButtons[i], (_kinds & (1 << (int)StockCategories.Order[i])) != 0);
            }

            InnangardGui.Say(_paste, _copied == null
                ? "$inn_stores_paste_nothing"
                : string.Format(Localization.instance.Localize("$inn_stores_paste"), _copied.Said));
            InnangardGui.Usable(_paste, _copied != null);

            bool left = ChestSortRules.LeftAlone(_container);
            InnangardGui.Chosen(_mine, left);
            InnangardGui.Say(_mine, left
                ? "$inn_stores_filter_share_again"
                : "$inn_stores_filter_leave_alone");
            if (_mineHelp != null)
            {
                _mineHelp.text = Localization.instance.Localize(left
                    ? "$inn_stores_filter_leave_alone_on"
                    : "$inn_stores_filter_leave_alone_help");
            }
            // Left alone overrides whatever the origin line said above, since that is what the
            // chest does now.
            if (left)
            {
                _origin.text = Localization.instance.Localize("$inn_stores_filter_is_left_alone");
            }

            // A configured chest carrying no item names.
            bool outbox = _wasConfigured && ChestSortRules.ReadItems(_container).Count == 0;

            InnangardGui.Chosen(_outbox, outbox);
            InnangardGui.Chosen(_catchAll, catchAll);

            // Use contents says what the derived default IS, not just that it is not
            // anything else.
            InnangardGui.Chosen(_anything, _kinds == 0 && !_wasConfigured && !catchAll);

            // It stays lit while the by-hand panel is open or the chest has been
            // given item names, either is a by-hand sort.
            InnangardGui.Chosen(_byHand, (_wasConfigured && !outbox) || _picking.gameObject.activeSelf);

            // The slack grows only while the by-hand panel is not the thing being
            // drawn.
            _slack.flexibleHeight = _picking.gameObject.activeSelf ? 0f : 1f;

            // The footer and the picking part carry the same close, so exactly one is shown, and
            // it is only toggled when both are in the same state.
            if (_footer != null && _footer.activeSelf == _picking.gameObject.activeSelf)
            {
                _footer.SetActive(!_picking.gameObject.activeSelf);
                _remeasure = true;
            }

            // Laid out before the panel is sized after it.
            Remeasure();
            Resize();
        }

        /// <summary>
        /// Fits the panel to what the column asks for, but never taller than the canvas
        /// above it can show.
        /// </summary>
        private void Resize()
        {
            RectTransform rect = _panel != null ? _panel.GetComponent<RectTransform>() : null;
            if (rect == null || _column == null) { return; }

            // The edges, the title and the gap below it.
            float padding = Edge + TitleHeight + Gap + Edge;
            float ideal = LayoutUtility.GetPreferredHeight(_column) + padding;

            // A picking panel opens at its full height so the list has room, a window without
            // one is only as tall as what is in it.
            bool wantPicking = _picking.gameObject.activeSelf;
            // With picking open the panel takes at least PanelHeight, otherwise it hugs its
            // content down to LeastHeight.
            float height = wantPicking ? Mathf.Max(PanelHeight, ideal) : Mathf.Max(ideal, LeastHeight);

            // Never taller than the canvas will give it, measured in the panel's own scale.
            if (rect.parent is RectTransform above && above.rect.height > 0f)
            {
                // The cap is divided by the panel's scale because sizeDelta is in its own units.
                // At scale 0.5 and a 1000-high canvas the cap is 1900. The floor of 0.01 keeps a
                // zero scale from dividing by zero.
                float scale = Mathf.Max(_panel.transform.localScale.y, 0.01f);
                // Never below LeastHeight, even when the canvas is shorter than that.
                height = Mathf.Max(LeastHeight, Mathf.Min(height, above.rect.height * 0.95f / scale));
            }

            // Changes under 2 units are ignored, so the repeating refresh does not resize for
            // rounding.
            if (Mathf.Abs(height - _heightNow) < 2f) { return; }
            _heightNow = height;

            // Only the height. The width is the designer's.
            rect.sizeDelta = new Vector2(PanelWidth, height);

            if (wantPicking)
            {
                // Reported once the window has been through its rebuild next frame, because the
                // list's own height has not been laid out by the time this has been told about it.
                StartCoroutine(ReportListHeight(height));
            }
        }

        /// <summary>
        /// How much room the picking list has been given.
        /// </summary>
        private System.Collections.IEnumerator ReportListHeight(float frameHeight)
        {
            yield return null;
            if (_list != null && _picking != null && _picking.gameObject.activeSelf)
            {
                Diagnostics.Log($"Innangard[stores]: sorting window {frameHeight:0} tall, hand-picked list " +
                                $"{_list.rect.height:0} tall with {_choices.Count} name(s) on offer");
            }
        }

        private void Flip(StockCategories.Kind kind)
        {
            if (_container == null) { return; }
            int bit = 1 << (int)kind;
            // One bit flipped at a time, so pressing a lit kind clears only that kind and leaves
            // the others.
            _kinds = (_kinds & bit) != 0 ? _kinds & ~bit : _kinds | bit;
            // The new set is sent at once, and Refresh then reads the kinds back from the chest,
            // so what is lit is what the chest holds rather than the local guess.
            ChestSortRules.RequestKinds(_container, _kinds);
            Paint();
            Refresh();
        }

        private string KindsNamed()
        {
            StringBuilder names = new StringBuilder();
            foreach (StockCategories.Kind kind in StockCategories.Order)
            {
                if ((_kinds & (1 << (int)kind)) == 0) { continue; }
                if (names.Length > 0) { names.Append(", "); }
                names.Append(Localization.instance.Localize(StockCategories.TitleKey(kind)));
            }

            return names.ToString();
        }
        /// <summary>
        /// The settlement intake this chest can be offered through, if any.
        /// </summary>
        private SettlementIntake CurrentIntake()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _container == null)
            {
                return null;
            }

            return SettlementIntake.CandidateFor(_container, player.GetPlayerID());
        }

        // Written when the field is left rather than on every letter. Also the path that
        // empties it.
        private void SaveLabel()
        {
            if (_container == null || _label == null) { return; }

            string label = ChestSortRules.CleanLabel(_label.text);
            // Nothing is sent when the cleaned text matches what is stored, so leaving the field
            // unchanged is silent.
            if (label == ChestSortRules.LabelOf(_container)) { return; }

            ChestSortRules.RequestLabel(_container, label);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, label.Length > 0
                ? string.Format(Localization.instance.Localize("$inn_stores_label_set"), label)
                : Localization.instance.Localize("$inn_stores_label_cleared"));
        }

        private void CopyRule()
        {
            if (_container == null) { return; }

            int kinds = ChestSortRules.KindsOf(_container);
            bool configured = ChestSortRules.IsConfigured(_container);
            HashSet<string> items = ChestSortRules.ReadItems(_container);
            bool catchAll = ChestSortRules.IsCatchAll(_container);
            _copied = new Copied
            {
                Kinds = kinds,
                Configured = configured,
                CatchAll = catchAll,
                Items = items,
                Said = catchAll
                    ? Localization.instance.Localize("$inn_stores_filter_catch_all")
                    : RuleWords(kinds, configured, items)
            };
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize("$inn_stores_copied"), _copied.Said));
            Refresh();
        }

        private void PasteRule()
        {
            if (_container == null || _copied == null) { return; }
            // The copy carries configured and catch-all as well as kinds, so a chest copied while
            // set to nothing pastes as nothing rather than as "use contents".
            ApplyRule(_container, _copied.Kinds, _copied.Configured, _copied.Items, _copied.CatchAll);
            // The panel's own picks are replaced from the copy as a new set, so ticking rows here
            // afterwards cannot change what is held for the next paste.
            _selected = new HashSet<string>(_copied.Items, StringComparer.Ordinal);
            Populate(BuildChoices(_container, _selected));
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize("$inn_stores_pasted"), _copied.Said));
            Refresh();
        }

        private void RequestIntake(IntakeRoles roles, bool said)
        {
            SettlementIntake intake = CurrentIntake();
            if (intake == null || _container == null) { return; }
            intake.Request(_container, roles);
            if (said)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$inn_stores_intake_saved");
            }
        }

        // Nothing is rebuilt when a button is pressed, only what is already there is
        // redrawn, and the chosen ones are put ahead of the rest.
        private void Paint()
        {
            int shelved = 0;
            foreach (ItemChoice choice in _choices)
            {
                if (!_selected.Contains(choice.SharedName)) { continue; }
                // Picked rows are moved to the front in their sorted order first, then the rest
                // follow in theirs, so with 3 picked the unpicked start at sibling index 3.
                choice.Button.transform.SetSiblingIndex(shelved++);
            }

            foreach (ItemChoice choice in _choices)
            {
                bool on = _selected.Contains(choice.SharedName);
                InnangardGui.Chosen(choice.Button, on);
                if (!on)
                {
                    choice.Button.transform.SetSiblingIndex(shelved++);
                }
            }

            _chosenCount.text = string.Format(Localization.instance.Localize("$inn_stores_filter_chosen"), _selected.Count);
            StartCoroutine(ScrollToTop());
        }

        private System.Collections.IEnumerator ScrollToTop()
        {
            // A box left scrolled down from before is blank until somebody scrolls it up.
            yield return null;
            if (_scroll != null)
            {
                Canvas.ForceUpdateCanvases();
                _scroll.verticalNormalizedPosition = 1f;
            }
        }

        private void Sort()
        {
            // The search is trimmed, and an empty or blank one shows every row.
            string looking = _search != null ? _search.text.Trim() : string.Empty;
            int shown = 0;

            foreach (ItemChoice choice in _choices)
            {
                bool match = Matches(choice, looking);
                if (choice.Button.gameObject.activeSelf != match) { choice.Button.gameObject.SetActive(match); }
                if (match) { shown++; }
            }

            // The no-match line is shown when nothing matches, including when there are no rows at
            // all.
            _noMatch.gameObject.SetActive(shown == 0);
        }

        private static bool Matches(ItemChoice choice, string looking)
        {
            if (string.IsNullOrWhiteSpace(looking)) { return true; }
            return choice.DisplayName.IndexOf(looking, StringComparison.OrdinalIgnoreCase) >= 0
                || choice.SharedName.IndexOf(looking, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Pre-ticks the box with whatever is already in it, so that turning the
        /// restriction on does not immediately take things out of the chest.
        /// </summary>
        private void SelectPresentMaterials()
        {
            Inventory inventory = _container?.GetInventory();
            if (inventory == null) { return; }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!ChestSortRules.IsSortable(item)) { continue; }
                _selected.Add(item.m_shared.m_name);
            }
        }

        private static List<ItemChoice> BuildChoices(Container container, HashSet<string> selected)
        {
            // The chest's current picks are always offered even if the player has never seen them,
            // otherwise a rule set by somebody else would hold names this list could not untick.
            HashSet<string> known = new HashSet<string>(selected, StringComparer.Ordinal);

            Player player = Player.m_localPlayer;
            if (player != null) { known.UnionWith(player.m_knownMaterial); }

            Inventory inventory = container.GetInventory();
            if (inventory != null)
            {
                known.UnionWith(inventory.GetAllItems().Where(item => item != null).Select(item => item.m_shared.m_name));
            }

            List<ItemChoice> choices = new List<ItemChoice>();
            if (ObjectDB.instance == null) { return choices; }

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData item = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                if (!ChestSortRules.IsSortable(item)) { continue; }
                // Only names the player knows, the chest holds or the rule already carries are
                // listed, so the list does not offer every item in the game.
                if (!known.Contains(item.m_shared.m_name)) { continue; }

                choices.Add(new ItemChoice
                {
                    SharedName = item.m_shared.m_name,
                    DisplayName = Localization.instance.Localize(item.m_shared.m_name),
                    Icon = item.GetIcon()
                });
            }

            // What is in the chest but not in the item database is offered from the chest
            // itself.
            HashSet<string> shown = new HashSet<string>(choices.Select(choice => choice.SharedName), StringComparer.Ordinal);
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // shown.Add is false for a name already offered from the database or earlier
                    // in this loop, so a stack split across slots yields one row, not one per
                    // stack.
                    if (!ChestSortRules.IsSortable(item) || !shown.Add(item.m_shared.m_name)) { continue; }

                    choices.Add(new ItemChoice
                    {
                        SharedName = item.m_shared.m_name,
                        DisplayName = Localization.instance.Localize(item.m_shared.m_name),
                        Icon = item.GetIcon()
                    });

                    Diagnostics.Log("Innangard[stores]: " + item.m_shared.m_name +
                                    " is in the chest but not in the item database; offered from the chest itself");
                }
            }

            // Names met more than once, from several prefabs sharing one shared name, collapse to
            // the first, so each name gets one button and toggling it cannot fight a twin.
            return choices
                .GroupBy(choice => choice.SharedName)
                .Select(group => group.First())
                .OrderBy(choice => choice.DisplayName)
                .ToList();
        }

        // An empty child filling its parent.
        private static RectTransform Child(string name, Transform parent)
        {
            // Layer 5 is Unity's UI layer.
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            InnangardGui.Fill(rect);
            return rect;
        }

        // The label is pushed across to make room for the icon on its left.
        private static void IconOn(Button button, Sprite icon)
        {
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.alignment = TextAnchor.MiddleLeft;
                // The text starts past the icon and its 8-unit margin even when the row has no
                // icon, so the rows line up.
                label.rectTransform.offsetMin = new Vector2(IconSize + 16f, label.rectTransform.offsetMin.y);
            }

            if (icon == null) { return; }

            GameObject go = new GameObject("inn_icon", typeof(RectTransform), typeof(Image)) { layer = 5 };
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(button.transform, false);
            rect.localScale = Vector3.one;
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(8f, 0f);
            rect.sizeDelta = new Vector2(IconSize, IconSize);
            Image image = go.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        // Using a chest with the modifier held opens this window instead of the chest.
        [HarmonyPatch(typeof(Container), "Interact")]
        private static class OpenPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
            {
                // Only the local player's plain use is taken over. A hold or another character
                // goes to the game as normal.
                if (hold || !(character is Player player) || player != Player.m_localPlayer) { return true; }
                if (!ModifierHeld() || !ChestSortRules.CanConfigure(__instance, player.GetPlayerID())) { return true; }

                Toggle(__instance);
                __result = true;
                // Returning false skips the game's own Interact, and __result true reports the use
                // as handled.
                return false;
            }

            private static bool ModifierHeld()
            {
                return InnInput.ModifierHeld();
            }
        }
    }
}
