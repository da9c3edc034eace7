using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// Every setting the mod has, on one panel: grouped, filterable and described, with defaults that
    /// can be restored. Each group gets its own page, and a row's full wording shows in the footer while
    /// the pointer rests on it (see <see cref="HoverNote"/>).
    /// </summary>
    internal sealed class ModSettingsWindow : MonoBehaviour
    {
        /// <summary>One width for the page and every section, so nothing sticks past the woodpanel.</summary>
        private const float Width = 1180f;

        /// <summary>The panel's height.</summary>
        private const float Height = 780f;
        private const float Edge = 24f;   // outer margin
        private const float SectionListWidth = 230f;
        private const float FooterHeight = 96f;
        private const float ToolsHeight = 114f;
        private const float SearchHeight = 32f;

        /// <summary>
        /// One window per process. It is added to the plugin's own object on first use.
        /// </summary>
        private static ModSettingsWindow _instance;
        private GameObject _panel;
        private Text _description;
        private ConfigFile _config;

        private Button _advancedButton;
        private Button _changedButton;
        private InputField _search;
        private GameObject _confirm;
        /// <summary>
        /// These three are static so the filters survive closing and reopening the window, and
        /// survive a rebuild after a new GUI. Build puts the saved query back into the box.
        /// </summary>
        private static bool _advanced;
        private static bool _changedOnly;
        private static string _query = string.Empty;

        /// <summary>
        /// The settings shown without the Advanced switch, as Section/Key.
        /// </summary>
        private static readonly HashSet<string> Everyday = new HashSet<string>
        {
            "General/Enabled",
            "ModUi/MinimapPanelToggleKey", "ModUi/SearchPanelToggleKey", "ModUi/SearchPanelWidth",
            "ModUi/SearchPanelZoom", "ModUi/UiScale", "ModUi/NoteInputText", "ModUi/AllowOverlay",
            "ModUi/PingCommand",
            "Sleeping/Enabled", "Sleeping/RestHours (Home)", "Sleeping/RestHours (Camp)",
            "Sleeping/RestHours (Outdoors)", "Sleeping/RequireFire", "Sleeping/SafeRadius",
            "Sleeping/ExitRadius", "Sleeping/GraceSeconds", "Sleeping/FireRadius",
            "Sleeping/RestoreHealth", "Sleeping/RestoreStamina", "Sleeping/CampReport",
            "Actions/Enabled", "Actions/SearchSeconds", "Actions/AutoClamber", "Actions/SearchGetsItems",
            "Actions/ClaimSeconds", "Actions/ThumperRadius", "Actions/HouseholdHint", "Actions/SailKey",
            "Actions/SkyfarerRadius",
            "Carry/Enabled", "Carry/WoodFactor", "Carry/EncumberedPercent", "Carry/OverloadedPercent",
            "Carry/OverloadedStop", "Carry/ShowHud",
            "Mounts/Enabled", "Mounts/PlayersMayUse", "Mounts/SaveLocation", "Mounts/LoadTime",
            "Mounts/MountRadius", "Mounts/CallRadius",
            "Weights/Enabled", "Weights/NoTrinkets", "Weights/BeltBonus", "Weights/NoChestOblivion",
            "Weights/ChestExponent",
            "Raids/Enabled", "Raids/Spacing", "Raids/MaxCount",
            "Mail/Enabled", "Mail/StorageEnabled",
            "Teleport/Enabled", "Teleport/PortalBlocksCasting", "Teleport/MapMemory",
            "Troph/Enabled", "Troph/AutoCrown", "Troph/AutoKrumkake", "Troph/AutoWrap", "Troph/AutoClothe",
            "Troph/WrapPercent",
            "Breed/Enabled", "Breed/AllowWild", "Breed/AllowMutation", "Breed/GrowthInterval",
            "Breed/WildSplitMinutes", "Breed/WildSplitChance", "Breed/MutationPercent", "Breed/MutationSteps",
            "Breed/AllowLevels", "Breed/AllowGlandCrossing",
            "Materials/Enabled", "Materials/HammerCarry", "Materials/CargoCart", "Materials/CargoLimit",
            "Materials/HideRemainder", "Materials/ShowHud",
            "Hoard/Enabled", "Hoard/HighlightDropRadius", "Hoard/PingCommand", "Hoard/HighWeightPercent",
            "Fishing/Enabled", "Fishing/ShowPass", "Fishing/BeginnerBonus", "Fishing/ExpertBonus",
            "Fishing/WeatherBonus",
            "Verse/Enabled", "Verse/LoreBalance", "Verse/PingCommand", "Verse/CompleteOnPickup",
            "Meadow/Enabled", "Meadow/PingCommand", "Meadow/SalesTax", "Meadow/CollectionDays",
            "Meadow/RoundUp",
            "Trove/Enabled", "Trove/HoardQuantity", "Trove/AccessCooldown", "Trove/LastGiftHours",
        };

        /// <summary>True for the settings a newcomer edits. Everything else waits behind the switch.</summary>
        private static bool IsEveryday(ConfigEntryBase entry) => Everyday.Contains(entry.Definition.Section + "/" + entry.Definition.Key);
        private readonly List<(string Id, string Name, Button Button, RectTransform Page)> _sections =
            new List<(string, string, Button, RectTransform)>();
        private readonly List<Action> _live = new List<Action>();
        private readonly List<(GameObject Row, bool Everyday, int Section, ConfigEntryBase Entry, string Find)> _rows =
            new List<(GameObject, bool, int, ConfigEntryBase, string)>();
        private bool _blocking;
        private ConfigEntry<KeyboardShortcut> _capturing;
        private float _refreshAt;
        private bool _typing;
        private readonly List<(GameObject Head, int Section)> _headers = new List<(GameObject, int)>();

        private static readonly string[] SectionOrder =
        {
            "ModUi", "General", "Beds", "Harvest", "Carry", "Mounts", "Wardrobe", "Trove", "Sky",
            "Sleeping", "Fishing", "Fish", "Plants", "Meadow", "Verse", "Weights", "Materials",
            "Hoard", "Teleport", "Raids", "Mail", "NPC", "Breeding", "Cook", "Whiteout", "Troph",
        };

        /// <summary>Words in the tail of a key that mark a distance in metres.</summary>
        private static readonly string[] Distances = { "Radius", "Range", "Ahead", "Spacing", "ReachTiles" };

        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftWindows, KeyCode.RightWindows,
        };

        /// <summary>
        /// The capture list covers keyboard keys only. Joystick codes and the left and right mouse
        /// buttons are left out, so the click that started a capture, or any ordinary click, does
        /// not become the binding. Modifiers are kept in their own list.
        /// </summary>
        private static readonly KeyCode[] Keys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(key => key != KeyCode.None && !Modifiers.Contains(key) && (int)key < (int)KeyCode.JoystickButton0
                          && key != KeyCode.Mouse0 && key != KeyCode.Mouse1)
            .ToArray();

        internal static bool IsOpen => _instance != null && _instance._panel != null && _instance._panel.activeSelf;

        internal static void Open()
        {
            if (_instance == null)
            {
                var host = InnangardPlugin.Instance != null ? InnangardPlugin.Instance.gameObject : null;
                if (host == null)
                {
                    // Without the plugin's object there is nowhere to host the window, so opening
                    // does nothing.
                    return;
                }

                _instance = host.AddComponent<ModSettingsWindow>();
            }

            _instance.Show();
        }

        private void Awake()
        {
            // The panel and its rows belong to Jotunn's GUI and die with it; whenever a new GUI becomes
            // available, everything built on the old one is forgotten.
            GUIManager.OnCustomGUIAvailable += Forget;
        }

        private void OnDestroy()
        {
            GUIManager.OnCustomGUIAvailable -= Forget;
            // Ensures an input block taken by this window does not outlive it.
            Release();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void Forget()
        {
            // Objects from the old GUI become unusable once a new one exists. Every cached
            // reference is dropped so Build starts over on the next Show.
            _panel = null;
            _description = null;
            _sections.Clear();
            _live.Clear();
            _rows.Clear();
            _headers.Clear();
            _advancedButton = null;
            _changedButton = null;
            _search = null;
            _confirm = null;
            // The open section index points into _sections, which was just cleared, so it is reset
            // to nothing.
            _open = -1;
            _capturing = null;
            // The input block belongs to the old GUI's session, so it is released together with
            // the rest.
            Release();
        }

        private void Show()
        {
            try
            {
                // Build returns false when the GUI or config is not ready, or when no section was
                // built. In that case the window stays shut.
                if (!Build())
                {
                    return;
                }

                // A Jotunn window does not apply the mod's UI scale itself, so it is applied here to the
                // whole window rather than to the pieces.
                var scale = InnConfig.UiScale;
                // A missing scale setting leaves the window at its natural size.
                _panel.transform.localScale = Vector3.one * (scale != null ? scale.Value : 1f);
                _panel.SetActive(true);
                ApplyFilter();
                // Input is blocked only after the panel is shown, so a failed build never leaves
                // the game's input blocked.
                Block();
                RefreshAll();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Innangard[settings]: the settings window failed to open: {e}");
                // Close also releases any input block, so a failure part way through opening does
                // not lock the game's controls.
                Close();
            }
        }

        private void Close()
        {
            _capturing = null;
            if (_panel != null)
            {
                _panel.SetActive(false);
            }

            Release();
        }

        /// <summary>
        /// The _blocking flag keeps BlockInput calls paired. Opening twice blocks once, and closing
        /// twice releases once.
        /// </summary>
        private void Block()
        {
            if (!_blocking)
            {
                _blocking = true;
                GUIManager.BlockInput(true);
            }
        }

        private void Release()
        {
            if (_blocking)
            {
                _blocking = false;
                GUIManager.BlockInput(false);
            }
        }

        private void Update()
        {
            if (_panel == null || !_panel.activeSelf)
            {
                return;
            }

            if (_capturing != null)
            {
                CaptureKey();
                return;
            }

            var focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // The search box counts as focused only while its caret is active, not merely while it
            // is the selected object.
            var searching = focused != null && focused.GetComponent<InputField>() is var box && box != null && box.isFocused;
            var wasTyping = _typing;
            _typing = searching;

            // Escape lets go of the box first, then hands the key back to the game, which shuts this panel.
            var stop = Input.GetKeyDown(KeyCode.Escape);
            // The check also looks at whether the box had focus on the previous frame. An Escape
            // that has already taken focus from the box this frame still only leaves the box, and
            // does not also clear the search or close the panel.
            if (stop && (searching || wasTyping))
            {
                EventSystem.current?.SetSelectedGameObject(null);
                _typing = false;
                return;
            }

            // Each Escape peels off one layer in turn: first the confirm overlay, then the search
            // text, and only then the panel itself.
            if (stop)
            {
                if (_confirm != null && _confirm.activeSelf)
                {
                    _confirm.SetActive(false);
                    return;
                }

                if (!string.IsNullOrEmpty(_query))
                {
                    if (_search != null)
                    {
                        _search.text = string.Empty;
                    }

                    _query = string.Empty;
                    ApplyFilter();
                    return;
                }

                Close();
                return;
            }

            // Keeps the rows in step with values changed elsewhere, once a second.
            if (Time.unscaledTime >= _refreshAt)
            {
                RefreshAll();
            }
        }

        private void RefreshAll()
        {
            // The next refresh is scheduled here rather than in Update. Every explicit refresh
            // after a click therefore pushes the timed one back a full second.
            _refreshAt = Time.unscaledTime + 1f;
            foreach (var update in _live)
            {
                update();
            }

            // A row can stop or start counting as changed at any time. The filter is applied again
            // so the changed-only view drops or adds rows as values move.
            if (_changedOnly)
            {
                ApplyFilter();
            }
        }

        private bool Build()
        {
            // The panel is built once and then reused. Forget sets it to null so the next Show
            // builds it again.
            if (_panel != null)
            {
                return true;
            }

            var config = InnangardPlugin.Instance?.Config;
            var front = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
            if (config == null || front == null || GUIManager.Instance == null)
            {
                return false;
            }

            _panel = GUIManager.Instance.CreateWoodpanel(front, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Width, Height, true);
            if (_panel == null)
            {
                return false;
            }

            _panel.name = "inn_mod_settings";
            InnangardGui.Fill(InnangardGui.Write(Place("inn_settings_title", Edge, Edge, -Edge, 34f),
                Localization.instance.Localize("$inn_settings_window_title"),
                22, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter).rectTransform);

            var close = GUIManager.Instance.CreateButton("x", _panel.transform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-40f, -40f), SearchHeight, SearchHeight);
            close.GetComponent<Button>().onClick.AddListener(Close);

            // 24 + 44 = 68 from the panel's top edge.
            const float Top = Edge + 44f;       // below the title
            // 780 - 24 - 96 - 8 = 652. This is where the body and the tool stack end and the
            // footer's 8-pixel gap begins.
            const float Bottom = Height - Edge - FooterHeight - 8f;

            // Search and the Advanced switch open a grouped panel instead of making a beginner read
            // diagnostics; a word box finds advanced rows by name or description once that switch is on.
            var searchBox = Place("inn_settings_search", Edge, Top, 254f, Top + SearchHeight, false);
            _search = SearchField(searchBox);
            // The section list fills the space between the search box and the tool stack, with
            // 8-pixel gaps on each side.
            var sectionList = Place("inn_settings_sections", Edge, Top + SearchHeight + 8f, 254f, Bottom - ToolsHeight - 8f, false);
            var tools = Place("inn_settings_tools", Edge, Bottom - ToolsHeight, 254f, Bottom, false);
            var toolRows = tools.gameObject.AddComponent<VerticalLayoutGroup>();
            toolRows.childControlWidth = true;
            toolRows.childControlHeight = false;
            toolRows.childForceExpandWidth = true;
            toolRows.childForceExpandHeight = false;
            toolRows.spacing = 6f;
            toolRows.childAlignment = TextAnchor.LowerLeft;

            var sections = sectionList.gameObject.AddComponent<VerticalLayoutGroup>();
            sections.childControlWidth = true;
            sections.childControlHeight = false;
            sections.childForceExpandWidth = true;
            sections.childForceExpandHeight = false;
            sections.spacing = 4f;
            _config = config;
            _changedButton = InnangardGui.Press(tools, string.Empty, SectionListWidth, SearchHeight,
                () => { _changedOnly = !_changedOnly; ApplyFilter(); });
            _advancedButton = InnangardGui.Press(tools, string.Empty, SectionListWidth, SearchHeight,
                () => { _advanced = !_advanced; ApplyFilter(); });

            var reset = InnangardGui.Press(tools, Localization.instance.Localize("$inn_settings_reset"), SectionListWidth, SearchHeight,
                () => _confirm?.SetActive(true));
            var resetLabel = reset.GetComponentInChildren<Text>();
            if (resetLabel != null)
            {
                resetLabel.color = InnangardGui.Warning;
            }

            const float BodyTop = Top;
            const float BodyBottom = Bottom;
            // The body starts at x 266. That is 12 pixels to the right of the left column, which
            // ends at 254, and it runs to the panel's right margin.
            var body = Place("inn_settings_body", 266f, BodyTop, Width - Edge, BodyBottom, false);
            const float FooterTop = BodyBottom + 8f;
            var footer = Place("inn_settings_footer", Edge, FooterTop, Width - Edge, FooterTop + FooterHeight, false);
            // A field behind the footer's text, hue-less black at a quarter: dark enough to carry light
            // cream, clear enough to leave the room behind the panel readable.
            footer.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            _description = InnangardGui.Write(footer, Localization.instance.Localize("$inn_settings_hover_hint"), 14,
                InnangardGui.Muted, TextAnchor.UpperLeft);
            InnangardGui.Fill(_description.rectTransform);
            _description.rectTransform.offsetMin = new Vector2(10f, 6f);
            _description.rectTransform.offsetMax = new Vector2(-10f, -6f);
            _description.verticalOverflow = VerticalWrapMode.Truncate;

            // Sections are built last, after every surface that frames them.
            Canvas.ForceUpdateCanvases();
            // Sections in SectionOrder come first in that order. Any other sections follow, sorted
            // alphabetically with an ordinal comparison, so the order does not depend on the
            // culture.
            var groups = config.Keys.Select(key => config[key]).Where(Shown)
                .GroupBy(entry => entry.Definition.Section)
                .OrderBy(group => SectionRank(group.Key))
                .ThenBy(group => group.Key, StringComparer.Ordinal);
            foreach (var group in groups)
            {
                var page = new GameObject("inn_settings_" + group.Key, typeof(RectTransform)).GetComponent<RectTransform>();
                // Layer 5 is Unity's UI layer. Objects created here would otherwise sit on the
                // default layer.
                page.gameObject.layer = 5;
                page.SetParent(body, false);
                InnangardGui.Fill(page);

                // Bring the layout up to date before the scroller measures the page.
                Canvas.ForceUpdateCanvases();
                var pageBody = InnangardGui.Scroller(page, 6f);
                InnangardGui.Title(pageBody, SectionTitle(group.Key));
                var about = Text("inn_cfg_" + group.Key + "_about", string.Empty);
                if (!string.IsNullOrEmpty(about))
                {
                    InnangardGui.Note(pageBody, about);
                }

                var card = InnangardGui.Card(pageBody, 8f);

                // The section's id is its index in _sections. Rows and headers store this index,
                // and ApplyFilter counts into arrays by it.
                var id = _sections.Count;
                var name = SectionTitle(group.Key);
                var advanced = false;

                // Everyday rows first, then the rest: Unity's hierarchy, so the page shows them in that order
                // and a newcomer meets the few settings that matter before the lower-level switches.
                foreach (var entry in group.OrderBy(entry => IsEveryday(entry) ? 0 : 1))
                {
                    // The advanced heading is added once per section, just before the first
                    // non-everyday row. Because of the ordering above, every row after it is
                    // advanced.
                    if (!IsEveryday(entry) && !advanced)
                    {
                        advanced = true;
                        _headers.Add((AdvancedHeading(card), id));
                    }

                    // The search text joins the label, section title, raw key and description into
                    // one lowercase string. A query word matches if it appears anywhere in it.
                    var find = (Label(entry) + " " + name + " " + entry.Definition.Key + " "
                                + entry.Description?.Description).ToLowerInvariant();
                    _rows.Add((Entry(card, entry), IsEveryday(entry), id, entry, find));
                }

                var select = InnangardGui.Press(sectionList, name, SectionListWidth, 30f, () => OpenSection(id));
                _sections.Add((group.Key, name, select, page));

                // Pages start hidden. ApplyFilter opens exactly one of them.
                page.gameObject.SetActive(false);
            }

            BuildConfirm();

            if (_search != null && !string.IsNullOrEmpty(_query))
            {
                _search.text = _query;
            }

            ApplyFilter();
            // A config with no entries yields no sections, and the window is then not opened.
            return _sections.Count > 0;
        }

        private void ApplyFilter()
        {
            if (_advancedButton != null)
            {
                InnangardGui.Say(_advancedButton, Localization.instance.Localize(_advanced ? "$inn_settings_advanced_on" : "$inn_settings_advanced_off"));
                InnangardGui.Chosen(_advancedButton, _advanced);
            }

            if (_changedButton != null)
            {
                InnangardGui.Say(_changedButton, Localization.instance.Localize(_changedOnly
                    ? "$inn_settings_changed_on" : "$inn_settings_changed_off"));
                InnangardGui.Chosen(_changedButton, _changedOnly);
            }

            // Each word narrows; rows show when every word is in their name, section, key or description.
            var trimmed = !string.IsNullOrEmpty(_query);
            // Splitting on spaces and dropping empty entries means repeated spaces do not produce
            // empty words. An empty word would match every row.
            var words = trimmed ? _query.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                : Array.Empty<string>();
            // Both counts are indexed by section id. The second one counts only the advanced rows
            // still shown, so a section's advanced heading can hide when none of its rows are
            // visible.
            var shown = new int[_sections.Count];
            var essential = new int[_sections.Count];

            foreach (var (row, daily, section, entry, find) in _rows)
            {
                // An advanced row needs the switch turned on. Every query word must match, and the
                // changed-only filter keeps only rows that differ from their defaults.
                var keep = (daily || _advanced)
                    && words.All(find.Contains)
                    && (!_changedOnly || Changed(entry));

                // Rows are only touched when their visibility actually changes, so the
                // once-a-second re-filter does not redo layout for every row.
                if (row != null && row.activeSelf != keep)
                {
                    row.SetActive(keep);
                }

                if (keep && section < shown.Length)
                {
                    shown[section]++;
                    if (!daily)
                    {
                        essential[section]++;
                    }
                }
            }

            foreach (var (head, section) in _headers)
            {
                bool keep = section < essential.Length && essential[section] > 0;
                if (head != null && head.activeSelf != keep)
                {
                    head.SetActive(keep);
                }
            }

            // While filtering, each section button counts its matching rows.
            var filtering = trimmed || _changedOnly;
            for (int i = 0; i < _sections.Count; i++)
            {
                var section = _sections[i];
                section.Button.gameObject.SetActive(shown[i] > 0);
                InnangardGui.Say(section.Button, filtering ? section.Name + " (" + shown[i] + ")" : section.Name);
            }

            // When the open section has no visible rows left, the first section that still has
            // some is opened. If none has any, the index stays below zero.
            if (_open < 0 || _open >= _sections.Count || shown[_open] == 0)
            {
                _open = Array.FindIndex(shown, count => count > 0);
            }

            if (_open < 0)
            {
                foreach (var section in _sections)
                {
                    section.Page.gameObject.SetActive(false);
                }

                if (_description != null)
                {
                    // With a query, the message echoes it and depends on whether advanced rows
                    // were searched. Without a query, the only way to reach this point is the
                    // changed-only filter, which found nothing changed.
                    _description.text = trimmed
                        ? string.Format(Localization.instance.Localize(_advanced ? "$inn_settings_no_results"
                            : "$inn_settings_no_results_basic"), _query)
                        : Localization.instance.Localize("$inn_settings_nothing_changed");
                }

                return;
            }

            OpenSection(_open);
            InnangardGui.Chosen(_sections[_open].Button, true);
        }

        private static GameObject AdvancedHeading(RectTransform card)
        {
            var wrap = InnangardGui.Stack(card, 2f);
            var title = InnangardGui.Write(wrap, Localization.instance.Localize("$inn_settings_advanced_heading"), 16,
                InnangardGui.Warning, TextAnchor.LowerLeft);
            var titleSize = title.gameObject.AddComponent<LayoutElement>();
            titleSize.preferredHeight = 34f;
            titleSize.minHeight = 34f;
            InnangardGui.Note(wrap, Localization.instance.Localize("$inn_settings_advanced_heading_note")).fontSize = 13;
            return wrap.gameObject;
        }

        /// <summary>The little word box over the section list: filters the rows across every section.</summary>
        private InputField SearchField(RectTransform box)
        {
            var input = GUIManager.Instance.CreateInputField(box, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, Localization.instance.Localize("$inn_settings_search"), 15,
                SectionListWidth, SearchHeight);
            InnangardGui.Fill(input.GetComponent<RectTransform>());
            var field = input.GetComponent<InputField>();
            field.characterLimit = 40;
            field.onValueChanged.AddListener(text => { _query = (text ?? string.Empty).Trim(); ApplyFilter(); });
            return field;
        }

        /// <summary>
        /// Whether this setting is off the defaults. Floats are compared with a tolerance, because a
        /// slider's 12.8 and the written 12.8000001 are the same setting and must not stay "changed" afterwards.
        /// </summary>
        private static bool Changed(ConfigEntryBase entry)
        {
            if (entry == null)
            {
                return false;
            }

            if (entry.BoxedValue is float single && entry.DefaultValue is float basis)
            {
                // The tolerance of 0.0001 applies only when both the value and the default are
                // floats. Every other type is compared exactly.
                return Math.Abs(single - basis) > 0.0001f;
            }

            return !Equals(entry.BoxedValue, entry.DefaultValue);
        }

        /// <summary>
        /// Says exactly what the button will do, because a full-panel answer needs reading twice.
        /// A wide panel, with its own dim layer, so the question cannot be missed and stays on top of the rows.
        /// </summary>
        private void BuildConfirm()
        {
            var overlay = new GameObject("inn_settings_confirm", typeof(RectTransform)).GetComponent<RectTransform>();
            overlay.gameObject.layer = 5;
            overlay.SetParent(_panel.transform, false);
            InnangardGui.Fill(overlay);
            overlay.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);

            var box = new GameObject("inn_settings_confirm_box", typeof(RectTransform)).GetComponent<RectTransform>();
            box.gameObject.layer = 5;
            box.SetParent(overlay, false);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
            box.sizeDelta = new Vector2(560f, 210f);
            box.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.10f, 0.08f, 0.97f);

            var question = InnangardGui.Write(box, Localization.instance.Localize("$inn_settings_reset_confirm"), 18,
                GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
            InnangardGui.Fill(question.rectTransform);
            question.rectTransform.offsetMin = new Vector2(20f, 70f);
            question.rectTransform.offsetMax = new Vector2(-20f, -16f);

            var yes = GUIManager.Instance.CreateButton(Localization.instance.Localize("$inn_settings_reset_yes"),
                box, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-120f, 40f), 210f, 40f);
            yes.GetComponent<Button>().onClick.AddListener(ResetEverything);

            var no = GUIManager.Instance.CreateButton(Localization.instance.Localize("$inn_settings_reset_no"),
                box, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(120f, 40f), 210f, 40f);
            no.GetComponent<Button>().onClick.AddListener(() => _confirm.SetActive(false));

            _confirm = overlay.gameObject;
            _confirm.SetActive(false);
        }
        private void ResetEverything()
        {
            int reset = 0;
            if (_config != null)
            {
                // Snapshot first: changing a value raises SettingChanged, whose handlers may add entries
                // while the keys are being enumerated.
                foreach (var key in _config.Keys.ToList())
                {
                    var entry = _config[key];
                    if (entry != null && !Locked(entry) && !Equals(entry.BoxedValue, entry.DefaultValue))
                    {
                        entry.BoxedValue = entry.DefaultValue;
                        reset++;
                    }
                }
            }

            _capturing = null;
            _confirm?.SetActive(false);
            if (_description != null)
            {
                _description.text = string.Format(Localization.instance.Localize("$inn_settings_reset_done"), reset);
            }

            Jotunn.Logger.LogInfo($"Innangard[settings]: {reset} setting(s) put back to their defaults from the settings window");
            RefreshAll();
        }

        /// <summary>A box pinned to the top left corner of the panel.</summary>
        private RectTransform Place(string name, float left, float top, float right, float bottomOrHeight, bool rightIsWidth = true)
        {
            var box = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            box.gameObject.layer = 5;
            box.SetParent(_panel.transform, false);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0f, 1f);
            // A negative right edge counts back from the panel's right side. For example, a right
            // of -24 with a left of 24 gives a width of 1180 - 24 - 24 = 1132.
            var width = right < 0 ? Width + right - left : right - left;
            // When the flag is true, the last argument is a height. When it is false, it is an
            // absolute bottom, so the search box spanning 68 to 100 is 32 pixels tall.
            var height = rightIsWidth ? bottomOrHeight : bottomOrHeight - top;
            box.anchoredPosition = new Vector2(left, -top);
            box.sizeDelta = new Vector2(width, height);
            return box;
        }
        private int _open = -1;

        /// <summary>Shows one group of settings and marks its button, which is all that tells a player where they are.</summary>
        private void OpenSection(int index)
        {
            if (_sections.Count == 0 || index < 0)
            {
                return;
            }

            // The index is clamped so a stored id from a larger list still opens the last section
            // instead of throwing.
            _open = Mathf.Clamp(index, 0, _sections.Count - 1);
            for (int i = 0; i < _sections.Count; i++)
            {
                _sections[i].Page.gameObject.SetActive(i == _open);
                InnangardGui.Chosen(_sections[i].Button, i == _open);
            }
        }

        private static bool Shown(ConfigEntryBase entry) => entry != null;
        private static ConfigurationManagerAttributes Attributes(ConfigEntryBase entry) =>
            (entry.Description?.Tags)?.OfType<ConfigurationManagerAttributes>().FirstOrDefault();

        /// <summary>
        /// True when the setting is admin-only and this player, in a world, is not known to be an admin.
        /// </summary>
        internal static bool Locked(ConfigEntryBase entry)
        {
            var hook = Attributes(entry);
            // Outside a world (when ZNet is null) nothing is locked, so admin-only settings can be
            // edited from the main menu.
            if (hook == null || hook.IsAdminOnly != true || ZNet.instance == null)
            {
                return false;
            }

            // Inside a world, the setting stays locked unless the sync manager exists and reports
            // this player as an admin.
            return Jotunn.Managers.SynchronizationManager.Instance == null
                || !Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin;
        }

        /// <summary>
        /// A setting laid out full width across the column: its name and controls on one line, a short
        /// note under them, and the full wording in the footer on hover.
        /// </summary>
        private GameObject Entry(RectTransform card, ConfigEntryBase entry)
        {
            var wrap = InnangardGui.Stack(card, 0f);
            Row(wrap, entry);
            var note = Summary(entry.Description?.Description);
            if (!string.IsNullOrEmpty(note))
            {
                InnangardGui.Note(wrap, note).fontSize = 13;
            }

            Describe(wrap.gameObject, entry);
            return wrap.gameObject;
        }

        /// <summary>
        /// The first sentence of a setting's wording, which is what a beginner needs under its name. The
        /// full wording stays in the hover note, so nothing is dropped; long settings simply ask less of a
        /// newcomer up front.
        /// </summary>
        private static string Summary(string description)
        {
            if (string.IsNullOrEmpty(description))
            {
                return string.Empty;
            }

            // The sentence ends at the first ". " that has text after it. A description with no
            // such break is taken whole.
            var stop = description.IndexOf(". ", StringComparison.Ordinal);
            // The first sentence, cut short when it runs long.
            var heading = stop > 0 ? description.Substring(0, stop + 1) : description;
            if (heading.Length <= 150)
            {
                return heading;
            }
            // 147 characters plus the three dots keeps the summary at the 150-character limit.
            return heading.Substring(0, 147).TrimEnd() + "...";
        }

        private static int SectionRank(string section)
        {
            var found = Array.IndexOf(SectionOrder, section);
            return found >= 0 ? found : SectionOrder.Length;
        }

        private static string SectionTitle(string section) => Text("inn_cfg_" + section, section);

        /// <summary>A translated text, or the fallback when no translation exists.</summary>
        private static string Text(string key, string fallback)
        {
            var value = Localization.instance.Localize("$" + key);
            // A result that is empty, or wrapped in square brackets, is treated as untranslated,
            // and the fallback is used instead.
            return !string.IsNullOrEmpty(value)
                && !(value.StartsWith("[", StringComparison.Ordinal) && value.EndsWith("]", StringComparison.Ordinal))
                ? value : fallback;
        }

        /// <summary>
        /// When there is no translation, a dotted key becomes words joined by colons, so
        /// "Sub.AutoCrown" reads "Sub: Auto Crown".
        /// </summary>
        private static string Label(ConfigEntryBase entry) => Text(
            "inn_cfg_" + entry.Definition.Section + "_" + entry.Definition.Key.Replace(".", "_"),
            string.Join(": ", entry.Definition.Key.Split('.').Select(Spaced)));

        /// <summary>
        /// One setting's controls. Jotunn's field prefabs stay in service for string and numeric
        /// values where its own field behaviour is the desired behaviour. Openness, ordering and the
        /// numeric dial widget are Innangard decisions.
        /// </summary>
        private RowWidget Row(RectTransform card, ConfigEntryBase entry)
        {
            // Named by its translated label rather than the raw key.
            var row = InnangardGui.Row(card, Label(entry), SearchHeight);

            var locked = row.Value(0f, 13, TextAnchor.MiddleRight);
            var lockedSize = locked.GetComponent<LayoutElement>();
            // The admin-only tag takes no width unless the setting is locked. This keeps the
            // controls aligned on unlocked rows.
            _live.Add(() =>
            {
                var held = Locked(entry);
                locked.text = held ? Localization.instance.Localize("$inn_settings_admin_only") : string.Empty;
                if (lockedSize != null)
                {
                    lockedSize.preferredWidth = held ? 150f : 0f;
                }
            });

            var type = entry.SettingType;
            if (type == typeof(bool))
            {
                var button = row.Button("$inn_off", 90f, () =>
                {
                    if (!Locked(entry))
                    {
                        // The toggle reads the live value rather than the state the button shows,
                        // so a change made elsewhere since the last refresh is not undone.
                        entry.BoxedValue = !(bool)entry.BoxedValue;
                    }

                    RefreshAll();
                });
                _live.Add(() =>
                {
                    InnangardGui.Switched(button, (bool)entry.BoxedValue);
                    InnangardGui.Usable(button, !Locked(entry));
                });
            }
            else if (type == typeof(int) || type == typeof(float))
            {
                NumberRow(row, entry);
            }
            else if (type.IsEnum)
            {
                // Arrows either side of the value's name; clicking the name steps forward too.
                var values = Enum.GetValues(type);
                var back = row.Button("<", SearchHeight, () => Step(entry, values, -1));
                var face = row.Button(string.Empty, 200f,
                    () => Step(entry, values, 1));
                var next = row.Button(">", SearchHeight, () => Step(entry, values, 1));
                _live.Add(() =>
                {
                    var movable = !Locked(entry);
                    InnangardGui.Say(face, EnumText(type, entry.BoxedValue));
                    InnangardGui.Usable(back, movable);
                    InnangardGui.Usable(face, movable);
                    InnangardGui.Usable(next, movable);
                });
            }
            else if (type == typeof(KeyboardShortcut))
            {
                var key = (ConfigEntry<KeyboardShortcut>)entry;
                var button = row.Button(string.Empty, 220f, () =>
                {
                    _capturing = key;
                    RefreshAll();
                });
                // Only the row whose shortcut is being captured shows the prompt. Every other row
                // shows its current binding.
                _live.Add(() => InnangardGui.Say(button, ReferenceEquals(_capturing, key)
                    ? Localization.instance.Localize("$inn_settings_press_key")
                    : key.Value.ToString()));
            }
            else if (type == typeof(string))
            {
                TextRow(row, entry);
            }
            else
            {
                row.Value(220f, 16, TextAnchor.MiddleRight).text = $"{entry.BoxedValue}";
            }

            ResetButton(row, entry);

            return row;
        }

        /// <summary>
        /// Puts one setting back to its default. It always occupies its slot, hidden while the setting is
        /// unchanged, so the control row has the same span beside every setting.
        /// </summary>
        private void ResetButton(RowWidget row, ConfigEntryBase entry)
        {
            var reset = row.Button("$inn_settings_reset_one", 84f, () =>
            {
                if (!Locked(entry))
                {
                    entry.BoxedValue = entry.DefaultValue;
                }

                RefreshAll();
            });
            // The button is hidden through the group's alpha and raycast blocking rather than by
            // being deactivated. This way it keeps its slot in the layout.
            var face = reset.gameObject.AddComponent<CanvasGroup>();
            _live.Add(() =>
            {
                var away = Changed(entry);
                face.alpha = away ? 1f : 0f;
                face.blocksRaycasts = away;
                // A locked setting still shows its reset button when it differs from the default,
                // but the button cannot be pressed.
                face.interactable = away && !Locked(entry);
                if (row.Label != null)
                {
                    // The label turns orange whenever the value differs from the default, so
                    // changed rows stand out even with the filter off.
                    row.Label.color = away ? GUIManager.Instance.ValheimOrange : GUIManager.Instance.ValheimBeige;
                }
            });
        }

        /// <summary>An enum value's translated wording, falling back to the spaced value name.</summary>
        private static string EnumText(Type type, object value) => Text(
            "inn_enum_" + type.Name + "_" + (value?.ToString() ?? string.Empty), Spaced(value?.ToString() ?? string.Empty));

        /// <summary>
        /// Moves an enum setting one value along, wrapping at either end.
        /// </summary>
        private void Step(ConfigEntryBase entry, Array values, int direction)
        {
            if (!Locked(entry))
            {
                // Finds the current value's position in the declared enum values so the step moves
                // from there.
                var at = Array.IndexOf(values, entry.BoxedValue);
                // Adding the length keeps the left side of the modulo non-negative. From the first
                // value, stepping back lands on the last one, and stepping forward from the last
                // value wraps to the first.
                entry.BoxedValue = values.GetValue((at + direction + values.Length) % values.Length);
            }

            RefreshAll();
        }

        /// <summary>
        /// A setting's declared range when it has one. Integer settings carry an integer range; a float
        /// setting can carry either width, so both are tried.
        /// </summary>
        private static bool TryRange(ConfigEntryBase entry, out double least, out double most)
        {
            least = double.MinValue;
            most = double.MaxValue;
            switch (entry.Description?.AcceptableValues)
            {
                // A float setting declared with an integer range is also read here. Both widths
                // are converted to double.
                case AcceptableValueRange<int> wholes:
                    least = wholes.MinValue;
                    most = wholes.MaxValue;
                    return true;
                case AcceptableValueRange<float> singles:
                    least = singles.MinValue;
                    most = singles.MaxValue;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A number's controls: step buttons either side of a box, with the unit beside it.
        /// Steps are tuned to the setting's range.</summary>
        private void NumberRow(RowWidget row, ConfigEntryBase entry)
        {
            var whole = entry.SettingType == typeof(int);
            var bounded = TryRange(entry, out var least, out var most);

            // A range over two orders of magnitude steps relative to the current value; any other range
            // gets about twenty round steps.
            var wide = bounded && least > 0d && most / least >= 100d;
            // About twenty steps across the range. A 0 to 100 integer range gives a raw step of 5,
            // so it steps by 5. An unbounded setting steps by 1 or by 0.1.
            var flat = bounded ? NiceStep((most - least) / 20d, whole) : (whole ? 1d : 0.1d);

            // The box takes typed numbers with a decimal point or a decimal comma; the buttons step.
            var minus = row.Button("-", SearchHeight, () => Nudge(entry, least, most, whole, wide, flat, -1));
            var controls = row.Controls;
            var field = Jotunn.Managers.GUIManager.Instance.CreateInputField(controls, new Vector2(0f, 0.5f),
                new Vector2(0f, 0.5f), Vector2.zero, InputField.ContentType.Standard, string.Empty, 15, 84f, 28f);
            var fieldSize = field.AddComponent<LayoutElement>();
            fieldSize.preferredWidth = 84f;
            fieldSize.minWidth = 64f;
            fieldSize.preferredHeight = 28f;
            var input = field.GetComponent<InputField>();
            input.characterLimit = 12;
            if (input.textComponent != null)
            {
                input.textComponent.alignment = TextAnchor.MiddleCenter;
            }
            // The value is applied when editing ends, not on each keystroke. Text that does not
            // parse is ignored, and the refresh puts the stored value back into the box.
            input.onEndEdit.AddListener(text =>
            {
                double value;
                if (double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value))
                {
                    Set(entry, least, most, whole, value);
                }

                RefreshAll();
            });
            var unit = Unit(entry);
            if (!string.IsNullOrEmpty(unit))
            {
                row.Value(34f, 14, TextAnchor.MiddleLeft).text = unit;
            }

            var plus = row.Button("+", SearchHeight, () => Nudge(entry, least, most, whole, wide, flat, 1));
            _live.Add(() =>
            {
                var movable = !Locked(entry);
                InnangardGui.Usable(minus, movable);
                InnangardGui.Usable(plus, movable);
                input.interactable = movable;
                // The box is never overwritten while the player is typing in it.
                if (!input.isFocused)
                {
                    input.text = Figure(entry.BoxedValue, whole);
                }
            });
        }

        /// <summary>Sets a number within its range, rounded where the setting counts whole numbers.</summary>
        private static void Set(ConfigEntryBase entry, double least, double most, bool whole, double wanted)
        {
            if (Locked(entry))
            {
                return;
            }

            // Clamping comes before rounding. An unbounded setting uses the full double range
            // here.
            wanted = Math.Max(least, Math.Min(most, wanted));
            // The boxed value must be the exact setting type, so whole numbers are cast to int and
            // the rest to float. A double written here would not match the entry's type.
            entry.BoxedValue = whole ? (object)(int)Math.Round(wanted) : (float)wanted;
        }

        /// <summary>One step up or down, snapped to the step's grid. A wide range steps by about a tenth of the value.</summary>
        private void Nudge(ConfigEntryBase entry, double least, double most, bool whole, bool wide, double flat, int direction)
        {
            var current = Convert.ToDouble(entry.BoxedValue);
            // A wide range steps by a tenth of the current value, but never by less than a tenth
            // of the range's lower bound. A float at 12 steps by NiceStep(1.2), which is 1. A
            // float at 300 steps by 20.
            var step = wide ? NiceStep(Math.Max(Math.Abs(current), least) / 10d, whole) : flat;
            // The current value is first snapped onto the step's grid and then moved one step, so
            // 12.3 with a step of 1 goes up to 13, not 13.3. Set then clamps the result to the
            // range.
            Set(entry, least, most, whole, Math.Round(current / step) * step + direction * step);
            RefreshAll();
        }

        /// <summary>A number as shown: up to three decimals for fractions, none for whole counts.</summary>
        private static string Figure(object value, bool whole) =>
            Convert.ToDouble(value).ToString(whole ? "0" : "0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// What the number is in, read from the tail of the key rather than from an attribute.
        /// </summary>
        private static string Unit(ConfigEntryBase entry)
        {
            var key = entry.Definition.Key;
            var tail = key.Substring(key.LastIndexOf('.') + 1);
            if (tail.EndsWith("Percent", StringComparison.Ordinal))
            {
                return "%";
            }

            // Checked before the distance words, so a key such as one ending in "RangeSeconds"
            // reads as seconds.
            if (tail.Contains("Seconds") || tail == "LoadTime")
            {
                return "s";
            }

            if (tail.EndsWith("Minutes", StringComparison.Ordinal))
            {
                return "min";
            }

            if (tail.StartsWith("RestHours", StringComparison.Ordinal))
            {
                return "h";
            }

            if (tail.EndsWith("Px", StringComparison.Ordinal))
            {
                return "px";
            }

            if (tail == "Speed")
            {
                return "m/s";
            }

            if (tail.EndsWith("Scale", StringComparison.Ordinal) || tail.EndsWith("Pace", StringComparison.Ordinal)
                || tail.EndsWith("Boost", StringComparison.Ordinal))
            {
                return "x";
            }

            // Any key that reaches this point and contains a distance word reads as metres,
            // wherever that word appears in the tail.
            foreach (var word in Distances)
            {
                if (tail.Contains(word))
                {
                    return "m";
                }
            }

            return string.Empty;
        }

        /// <summary>The nearest "nice" number (1, 2 or 5 times a power of ten) to a number, so a dial-in step reads 0.5 or 50 rather than 0.533 or 58.3.</summary>
        private static double NiceStep(double raw, bool whole)
        {
            // A zero or negative span has no logarithm. An empty range, such as one where min
            // equals max, falls back to 1 or 0.1.
            if (raw <= 0d)
            {
                return whole ? 1d : 0.1d;
            }

            var power = Math.Pow(10d, Math.Floor(Math.Log10(raw)));
            var scaled = raw / power;
            // Rounds the leading digit to 1, 2, 5 or 10 at the cut points 1.5, 3.5 and 7.5. For
            // example, raw 5.33 gives power 1 and scaled 5.33, so the step is 5. Raw 58.3 gives
            // power 10 and scaled 5.83, so the step is 50. Raw 0.8 gives power 0.1 and scaled 8,
            // so the step is 1.
            var nice = (scaled < 1.5 ? 1d : scaled < 3.5 ? 2d : scaled < 7.5 ? 5d : 10d) * power;
            // A whole-number setting never steps by less than 1, even when the range is narrower
            // than twenty units.
            return whole ? Math.Max(1d, Math.Round(nice)) : nice;
        }

        private void TextRow(RowWidget row, ConfigEntryBase entry)
        {
            // These rows are slimmer than the game's boxes, so Jotunn's field is asked for a narrower size.
            var field = GUIManager.Instance.CreateInputField(row.Controls, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, InputField.ContentType.Standard, string.Empty, 14, 360f, 28f);
            var fieldSize = field.AddComponent<LayoutElement>();
            fieldSize.preferredWidth = 360f;
            fieldSize.minWidth = 120f;
            fieldSize.preferredHeight = 28f;
            var input = field.GetComponent<InputField>();
            input.text = entry.BoxedValue as string ?? string.Empty;
            // Unlike the number box, the text goes in exactly as typed, with no trimming.
            input.onEndEdit.AddListener(text => { if (!Locked(entry)) { entry.BoxedValue = text; } });
            _live.Add(() =>
            {
                input.interactable = !Locked(entry);
                if (!input.isFocused)
                {
                    // Same as the number box: the stored text is shown again only while the box is
                    // not being edited.
                    input.text = entry.BoxedValue as string ?? string.Empty;
                }
            });
        }

        /// <summary>The footer text for a row: its name, its default and range, then the full description.</summary>
        private void Describe(GameObject row, ConfigEntryBase entry)
        {
            var unit = Unit(entry);
            var suffix = string.IsNullOrEmpty(unit) ? string.Empty : " " + unit;
            var whole = entry.SettingType == typeof(int);
            var decimalValue = whole || entry.SettingType == typeof(float);
            string defaultText;
            if (decimalValue)
            {
                defaultText = Figure(entry.DefaultValue, whole) + suffix;
            }
            else if (entry.SettingType.IsEnum)
            {
                defaultText = EnumText(entry.SettingType, entry.DefaultValue);
            }
            else
            {
                defaultText = (entry.DefaultValue?.ToString() ?? string.Empty);
            }
            var note = string.Format(Localization.instance.Localize("$inn_settings_default"), defaultText);
            if (decimalValue && TryRange(entry, out var least, out var most))
            {
                note += "  ·  " + string.Format(Localization.instance.Localize("$inn_settings_range"),
                    Figure(least, whole), Figure(most, whole) + suffix);
            }

            // Uses rich-text tags. The footer shows the name in bold and the default and range in
            // a muted colour ahead of the full wording.
            var detail = "<b>" + Label(entry) + "</b>  <color=#b8a888>(" + note + ")</color>\n"
                + entry.Description?.Description;
            var hook = row.AddComponent<HoverNote>();
            hook.Entered = () =>
            {
                if (_description != null)
                {
                    _description.text = detail;
                }
            };
        }

        private static string Spaced(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            var text = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                var letter = name[i];
                // Split at a capital that leads a new word, including the one after a run of capitals:
                // "AutoCrown" reads Auto Crown, and "LCTrophy" reads LC Trophy rather than L C Trophy.
                if (i > 0 && char.IsUpper(letter)
                    && (char.IsLower(name[i - 1])
                        || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                {
                    text.Append(' ');
                }

                text.Append(letter);
            }

            return text.ToString();
        }

        private void CaptureKey()
        {
            // Escape only ends the capture. Update returns early while capturing, so this Escape
            // never reaches the panel-closing path.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _capturing = null;
                RefreshAll();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                // Backspace stores an empty shortcut rather than binding the Backspace key itself.
                _capturing.Value = KeyboardShortcut.Empty;
                _capturing = null;
                RefreshAll();
                return;
            }

            // Keys are read when they are released, not when they are pressed. That way a modifier
            // still held down is seen as part of the shortcut. Releasing a modifier on its own
            // binds that modifier as the key.
            foreach (var key in Modifiers.Concat(Keys))
            {
                if (!Input.GetKeyUp(key))
                {
                    continue;
                }

                // The released key is left out of its own modifier list. If it were included,
                // releasing Left Shift while Right Shift is held would list Left Shift twice.
                var held = Modifiers.Where(modifier => modifier != key && Input.GetKey(modifier)).ToArray();
                _capturing.Value = new KeyboardShortcut(key, held);
                _capturing = null;
                RefreshAll();
                return;
            }
        }
    }
}
