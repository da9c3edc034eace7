using System;
using System.Collections;
using System.Collections.Generic;
using Innangard.Trade;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// The panel. One window, a row of tabs, the open tab's page beneath it.
    ///
    /// It carries the interface and nothing else. <see cref="Frithstone"/> keeps all the
    /// rules; a tab reads one through <see cref="OpenFor"/> and pushes a change back through a
    /// method on the stone.
    /// </summary>
    internal sealed class InnangardGui : MonoBehaviour
    {
        // --- geometry --------------------------------------------------------------

        private const float PanelWidth = 980f;
        private const float PanelHeight = 760f;

        private const float TitleHeight = 64f;
        private const float TabHeight = 40f;
        private const float HeaderHeight = 34f;
        private const float FooterHeight = 30f;
        private const float Edge = 14f;
        private const float Gap = 8f;
        private const float MaxUseDistance = 10f;
        private const float BetweenRefreshes = 0.25f;
        private const float NoticeSeconds = 6f;

        // --- type --------------------------------------------------------------------

        internal const int FontLeast = 11;   // the smallest a fitted label may shrink to
        internal const int FontSmall = 13;
        internal const int FontNote = 14;    // a continuation line or a secondary caption
        internal const int FontBody = 16;
        internal const int FontTitle = 18;
        internal const int FontSection = 20;
        internal const int FontWindow = 22;  // the one line at the top that names the whole window

        private static InnangardGui _instance;
        private Frithstone _frithstone;
        // The merchant gate shows only the clan page and the settlements gate only the
        // steward's pages.
        private bool _clanOnly;
        private bool _stewardOnly;
        private GameObject _panel;
        private RectTransform _tabBar;
        private RectTransform _body;
        private Text _title;
        private Text _clanTitle;
        private Text _livingHere;
        private Text _frithState;
        private Button _alert;
        private Button _recruit;
        private Text _recruitNote;
        private RectTransform _header;            // what the whole window shares, so a clan and a steward can hide it once
        private Text _status;
        private string _notice;
        private bool _noticeWarning;
        private float _noticeUntil;
        private float _noticeAt;
        private GameObject _confirm;
        private Text _confirmText;
        private Button _confirmYesButton;
        private Action _confirmYes;               // what the current dialog will do; Show replaces it
        private Frithstone _confirmAt;            // whose dialog it belongs to, so switching stones cancels it
        private bool _wasTyping;                  // whether Escape was already meant for the field last frame
        private IPanelScreen _over;               // the full screen in front of the tab row, or null
        private float _nextRefresh;
        private bool _blocking;

        // --- the outpost frame ----------------------------------------------------

        // A faint wash over the panel, shown only at an outpost.
        private Image _outpostSheet;

        // Opens the guide tab; shown only when one is built.
        private GameObject _guideButton;

        private readonly List<IPanelTab> _shown = new List<IPanelTab>();
        private readonly List<Button> _tabButtons = new List<Button>();
        private readonly List<RectTransform> _tabBodies = new List<RectTransform>();
        /// <summary>
        /// Indexes into _shown; a tab listed here is neither opened nor refreshed again until the
        /// tabs are rebuilt.
        /// </summary>
        private readonly HashSet<int> _broken = new HashSet<int>();
        private readonly List<IPanelScreen> _screens = new List<IPanelScreen>();
        private readonly List<RectTransform> _screenBodies = new List<RectTransform>();
        /// <summary>
        /// -1 means no tab is open.
        /// </summary>
        private int _open = -1;
        /// <summary>
        /// -1 never matches a revision, so the first Show always records one.
        /// </summary>
        private int _builtRevision = -1;
        private float _scaledAt = -1f;
        private int _guideIndex = -1;

        /// <summary>
        /// Null while no panel is open.
        /// </summary>
        internal static Frithstone OpenFor => _instance != null ? _instance._frithstone : null;

        // --- tabs ------------------------------------------------------------------

        private static readonly List<IPanelTab> Registered = new List<IPanelTab>();
        private static readonly List<IPanelScreen> RegisteredScreens = new List<IPanelScreen>();

        // --- palette ---------------------------------------------------------------

        internal static readonly Color Muted = new Color(0.72f, 0.68f, 0.6f);
        internal static readonly Color OutpostWash = new Color(0.55f, 0.72f, 1f);
        internal static readonly Color OutpostTitle = new Color(0.62f, 0.86f, 1f);
        internal static readonly Color Warning = new Color(1f, 0.616f, 0.616f);
        internal static readonly Color Good = new Color(0.55f, 0.85f, 0.4f);
        internal static readonly Color Dark = new Color(0.12f, 0.1f, 0.08f, 0.9f);
        internal static readonly Color ModalDim = new Color(0f, 0f, 0f, 0.7f);
        internal static readonly Color ModalBox = new Color(0.12f, 0.1f, 0.08f, 0.97f);

        // --- entry points -----------------------------------------------------------

        /// <summary>Registered once at load, so a mod that adds a panel needs no edit here.</summary>
        internal static void Register(IPanelTab tab)
        {
            // Duplicates are ignored. Registration order is the order of the tab row, and a tab
            // registered after the panel was built shows only once the tabs are built again.
            if (tab != null && !Registered.Contains(tab)) Registered.Add(tab);
        }

        /// <summary>Registers a full screen that a tab can raise over the tab row.</summary>
        internal static void Register(IPanelScreen screen)
        {
            if (screen != null && !RegisteredScreens.Contains(screen)) RegisteredScreens.Add(screen);
        }

        /// <summary>
        /// Shows a full <see cref="IPanelScreen"/> in place of the open tab's body. The tab
        /// row is hidden while it stands, and the tab to return to is remembered.
        /// </summary>
        internal static void Raise(IPanelScreen screen, object about)
        {
            if (_instance == null || _instance._panel == null || screen == null) return;
            int i = _instance._screens.IndexOf(screen);
            // Only screens present when the panel was built have a body, so one registered
            // afterwards cannot be raised until the panel is built again.
            if (i < 0 || i >= _instance._screenBodies.Count || _instance._screenBodies[i] == null) return;

            int tab = _instance.ShowingTab();
            // A screen over a screen leaves no tab body active, so ShowingTab gives -1 and the tab
            // already remembered is kept. Drop therefore returns to the tab and never to an empty
            // row.
            if (tab >= 0) _instance._open = tab;   // the tab to return to, not -1
            _instance._over = screen;
            screen.Opened(_instance._frithstone, about);
            _instance.ShowLayer();
        }

        /// <summary>The index of the tab body that is showing, or -1.</summary>
        private int ShowingTab()
        {
            for (int i = 0; i < _tabBodies.Count; i++)
            {
                if (_tabBodies[i] != null && _tabBodies[i].gameObject.activeSelf) return i;
            }
            return -1;
        }

        /// <summary>Steps back off the screen on top.</summary>
        internal static void Drop()
        {
            if (_instance != null && _instance._over != null)
            {
                _instance._over = null;
                _instance.ShowLayer();
            }
        }

        /// <summary>
        /// Which body is showing, a tab's or a screen's, whichever is in front.
        /// </summary>
        private void ShowLayer()
        {
            if (_tabBar == null || _body == null) return;

            bool over = _over != null;
            _tabBar.gameObject.SetActive(!over);

            for (int i = 0; i < _tabBodies.Count; i++)
            {
                if (_tabBodies[i] != null) _tabBodies[i].gameObject.SetActive(!over && i == _open);
                if (!over && i < _tabButtons.Count && _tabButtons[i] != null)
                    Chosen(_tabButtons[i], i == _open, Highlight.Mark.Tab);
            }
            for (int i = 0; i < _screenBodies.Count; i++)
            {
                if (_screenBodies[i] != null)
                    _screenBodies[i].gameObject.SetActive(over && _screens[i] == _over);
            }

            Lay();
            Refresh();
        }

        /// <summary>
        /// Puts the tab row and the content beneath it where they will fit. The shared header
        /// is shown only outside clan and steward contexts; without it the tab row and page
        /// move up into its place.
        /// </summary>
        private void Lay()
        {
            if (_panel == null || _tabBar == null || _body == null) return;

            bool shared = !_clanOnly && !_stewardOnly;
            // Toggled only on change, as this runs on every open and tab switch.
            if (_header != null && _header.gameObject.activeSelf != shared)
                _header.gameObject.SetActive(shared);
            // Lay runs after every build and switch of gate, so Build's initial tab row position,
            // which assumes the header, is always corrected.
            float below = Edge + TitleHeight + (shared ? HeaderHeight + Gap : 0f);

            _tabBar.anchoredPosition = new Vector2(0f, -below);

            // With the shared header, below is 14 + 64 + 34 + 8 = 120 and the page starts 168
            // down. Without it, 78 and 126. A raised screen hides the tab row and takes its 48 as
            // well. The page bottom sits 14 + 30 + 8 = 52 up.
            float clearOfTabs = _over != null ? below : below + TabHeight + Gap;
            _body.offsetMin = new Vector2(Edge, Edge + FooterHeight + Gap);
            _body.offsetMax = new Vector2(-Edge, -clearOfTabs);
        }

        // --- the one thing the harmony file can ask for ---------------------------

        /// <summary>
        /// Opens the panel on a specific tab, reusing what is already showing rather than
        /// throwing it away first.
        /// </summary>
        internal static void ShowTabAt(Frithstone frithstone, int index)
        {
            Ensure();
            if (_instance == null || frithstone == null) return;
            // Show is skipped for the stone already showing, since it would send the panel back to
            // the first tab and drop a raised screen.
            if (_instance._frithstone != frithstone) _instance.Show(frithstone);
            if (index >= 0 && index < _instance._shown.Count) _instance.OpenTab(index);
        }

        /// <summary>
        /// Opens the panel on the tab of type <typeparamref name="T"/> if it is there.
        /// </summary>
        internal static void ShowTab<T>(Frithstone frithstone) where T : IPanelTab
        {
            Ensure();
            if (_instance == null || frithstone == null) return;
            if (_instance._frithstone != frithstone) _instance.Show(frithstone);
            int i = _instance._shown.FindIndex(tab => tab is T);
            if (i >= 0) _instance.OpenTab(i);
        }

        internal static void Toggle(Frithstone frithstone)
        {
            Ensure();
            if (_instance == null) return;

            // The same stone closes whatever gate it was opened through; a different one opens
            // with all tabs.
            if (_instance._frithstone == frithstone) _instance.Close();
            else _instance.Show(frithstone);
        }

        /// <summary>Merchant gate: same toggle, but only over the clan page.</summary>
        internal static void ToggleClan(Frithstone frithstone)
        {
            Ensure();
            if (_instance == null) return;

            // At the same stone through another gate, the panel reopens on the clan page instead
            // of closing.
            if (_instance._frithstone == frithstone && _instance._clanOnly) _instance.Close();
            else _instance.Show(frithstone, clanOnly: true);
        }

        /// <summary>
        /// Reports the server's answer to a membership application into the open panel, if it
        /// is showing the clan the answer is about.
        /// </summary>
        internal static void ClanMembershipApplicationResult(ZDOID rootId, int result)
        {
            if (_instance == null || _instance._frithstone == null ||
                _instance._frithstone.ClanRootId != rootId)
                return;
            _instance.Refresh();
            Notice(result switch
            {
                1 => "$inn_clan_application_sent",
                2 => "$inn_clan_application_cancelled",
                _ => "$inn_clan_application_failed"
            }, result != 1 && result != 2);
        }

        /// <summary>Settlements gate: same toggle, but only over the steward's pages.</summary>
        internal static void ToggleSteward(Frithstone frithstone)
        {
            Ensure();
            if (_instance == null) return;

            if (_instance._frithstone == frithstone && _instance._stewardOnly) _instance.Close();
            else _instance.Show(frithstone, stewardOnly: true);
        }

        /// <summary>Called once when a settled stone goes.</summary>
        internal static void CloseIfOpen()
        {
            if (_instance != null && _instance._frithstone != null) _instance.Close();
        }

        private static void Ensure()
        {
            if (_instance != null) return;

            // Hosted on the plugin's object, which outlives the GUI canvas the panel is drawn on.
            GameObject host = InnangardPlugin.Instance != null ? InnangardPlugin.Instance.gameObject : null;
            // With no plugin object there is no instance, and every entry point returns.
            if (host != null) _instance = host.AddComponent<InnangardGui>();
        }

        private void Awake()
        {
            // When Jotunn brings up a fresh custom GUI, the panel's objects cannot be relied on,
            // so every reference is dropped and the next Show builds anew.
            GUIManager.OnCustomGUIAvailable += Forget;
        }

        private void OnDestroy()
        {
            GUIManager.OnCustomGUIAvailable -= Forget;
            Release();
            // Clears the static only when it still points here, so a second instance being
            // destroyed cannot unset the live one.
            if (_instance == this) _instance = null;
        }

        private void Forget()
        {
            _panel = null;
            _tabBar = null;
            _body = null;
            _title = null;
            _header = null;
            _status = null;
            _recruitNote = null;
            _confirm = null;
            _confirmText = null;
            _confirmYesButton = null;
            _confirmYes = null;
            _confirmAt = null;
            _notice = null;
            _shown.Clear();
            _tabButtons.Clear();
            _broken.Clear();
            _tabBodies.Clear();
            _screens.Clear();
            _screenBodies.Clear();
            _over = null;
            _open = -1;
            // The stone is dropped too, so Update does nothing until the panel is shown again.
            _frithstone = null;
            _scaledAt = -1f;
            Release();
        }

        // --- open and close ----------------------------------------------------------

        private void Show(Frithstone frithstone, bool clanOnly = false, bool stewardOnly = false)
        {
            // A panel built under an older localization revision is thrown away and built
            // again, keeping its place among its siblings and, if it was open, its position.
            int restoreSibling = -1;
            Vector2? restored = null;
            if (_panel != null && _builtRevision != InnangardLocalization.Revision)
            {
                // Sibling index and position are read before Destroy, which leaves nothing to read
                // them from afterwards.
                restoreSibling = _panel.transform.GetSiblingIndex();
                if (_panel.activeSelf) restored = ((RectTransform)_panel.transform).anchoredPosition;
                // Object.Destroy takes effect only at the end of the frame, so the old panel is
                // hidden first; otherwise it would still draw beside the new one for that frame.
                _panel.SetActive(false);
                Destroy(_panel);
                Forget();
            }

            // The merchant gate and the settlements gate show a different set of pages, so a
            // change of gate rebuilds the tabs.
            bool redesigned = _clanOnly != clanOnly || _stewardOnly != stewardOnly;
            // Read before Build, which rebuilds only a null panel. After a revision rebuild the
            // panel is null here, so wasBuilt and wasOpen are both false and the saved position is
            // used below.
            bool wasBuilt = _panel != null;
            bool wasOpen = wasBuilt && _panel.activeSelf;

            _frithstone = frithstone;
            _clanOnly = clanOnly;
            _stewardOnly = stewardOnly;

            try
            {
                // Clearing the stone keeps the finally block from blocking input and leaves Update
                // with nothing to do, so a failed open leaves no half-open state.
                if (!Build()) { _frithstone = null; return; }   // no GUI to draw into

                _builtRevision = InnangardLocalization.Revision;

                if (restoreSibling >= 0) _panel.transform.SetSiblingIndex(restoreSibling);
                HideConfirm();
                if (redesigned && wasBuilt)
                {
                    // Hidden while its tab buttons and bodies are torn down and built again; it is
                    // shown again a few lines further on.
                    _panel.SetActive(false);
                    RebuildTabs();
                }

                // A panel that was already open stays where the player dragged it. Otherwise it
                // goes to the position saved across a rebuild, or to the centre when there is
                // none.
                if (!wasOpen) ((RectTransform)_panel.transform).anchoredPosition = restored ?? Vector2.zero;
                Lay();
                _panel.SetActive(true);
                // Every Show lands on the first tab, or on none when no tab qualifies. ShowTabAt
                // and ShowTab pick their own tab only after this.
                OpenTab(_shown.Count > 0 ? 0 : -1);
            }
            catch (Exception e)
            {
                // A panel that throws while building would otherwise simply refuse to open
                // and tell nobody why.
                Jotunn.Logger.LogError("Innangard[panel]: the panel failed to open: " + e);
            }
            finally
            {
                // While the panel is open, clicks and keys go to it rather than to the game.
                if (_frithstone != null) Block();
            }

            Refresh();

            if (_frithstone != null && _panel != null && _panel.activeSelf && !_clanOnly)
                TierTab.Remind(_frithstone);
        }

        private void Close()
        {
            HideConfirm();
            _notice = null;

            _frithstone = null;
            // A closed panel is only hidden, not forgotten, so it keeps its built tabs; clearing
            // the screen here means the next open starts at the tab row.
            _over = null;      // Forget does not run when the panel was only hidden
            if (_panel != null) _panel.SetActive(false);
            Release();
        }

        private void Block()
        {
            // BlockInput calls are kept one-for-one by this flag: one true per false. A second
            // Block or Release is ignored, so Release can never unblock input that something else
            // had blocked.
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

        // --- the per-frame work -------------------------------------------------------

        private void Update()
        {
            if (ReferenceEquals(_frithstone, null)) return;

            Player player = Player.m_localPlayer;
            // With no local player, the stone gone, or the player more than 10 units from the
            // stone, the panel closes.
            if (player == null || _frithstone == null || Vector3.Distance(player.transform.position, _frithstone.transform.position) > MaxUseDistance)
            {
                Close();
                return;
            }

            // A panel built before the localization changed is rebuilt.
            if (_panel != null && _builtRevision != InnangardLocalization.Revision)
            {
                Show(_frithstone, _clanOnly, _stewardOnly);
                return;
            }

            // While an input field has the keys, Escape is left to the field rather than
            // closing the window, and the frame the field lets go is skipped as well.
            bool typing = Typing();

            // The previous frame's state is checked as well as this frame's. An Escape that takes
            // focus off a field in the same frame could otherwise read as not typing and also
            // close the window.
            if (!typing && !_wasTyping && BackPressed())
            {
                Back();
                // Back can end in Close, which clears the stone; the rest of the frame would then
                // work on a closed panel.
                if (_frithstone == null) { _wasTyping = false; return; }   // the panel closed
            }
            _wasTyping = typing;

            // Set on every frame rather than once, so anything that locks or hides the cursor
            // while the panel is open is undone by the next frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Refresh runs at most four times a second. It uses unscaled time, so a paused or
            // slowed game does not stall it.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + BetweenRefreshes;
                Refresh();
            }

            ShowStatus();
        }

        /// <summary>
        /// Whether a step back is asked for: Escape, or the controller's back button.
        ///
        /// ZInput can throw while the game is still wiring up, and this runs every frame the
        /// window is open, so a failure is taken to mean the button is unavailable.
        /// </summary>
        private static bool BackPressed()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) return true;
            try { return ZInput.GetButtonDown("JoyButtonB"); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// What Escape asks for, one layer at a time: a drag is cancelled first, then an open
        /// dialog, then a screen on top of the tabs, and only then the panel itself.
        /// </summary>
        private void Back()
        {
            if (WorkBoardTab.CancelDrag()) return;
            if (Confirming) { HideConfirm(); return; }
            if (_over != null) { Drop(); return; }
            Close();
        }

        /// <summary>
        /// Whether an input field is taking the keys, so a key press is a letter for it rather
        /// than a request against the panel.
        /// </summary>
        private static bool Typing()
        {
            EventSystem events = EventSystem.current;
            GameObject focused = events != null ? events.currentSelectedGameObject : null;
            InputField input = focused != null ? focused.GetComponent<InputField>() : null;
            return input != null && input.isFocused;
        }

        private void Refresh()
        {
            if (_frithstone == null) return;

            ShowTitle();
            ShowHeader();
            FitPanelHeight();
            ShowScale();

            // A dialog belongs to the stone it was asked at.
            if (_confirm != null && _confirm.activeSelf && _confirmAt != _frithstone) HideConfirm();

            // A throwing page must not take the header with it.
            try
            {
                if (_over != null) _over.Refresh(_frithstone);
                else if (_open >= 0 && _open < _shown.Count && !_broken.Contains(_open))
                    _shown[_open].Refresh(_frithstone);
            }
            catch (Exception e)
            {
                // A screen that throws is taken down and the tab beneath shown again. A tab that
                // throws is marked broken and skipped by every later refresh until the tabs are
                // rebuilt.
                if (_over != null)
                {
                    _over = null;
                    Jotunn.Logger.LogError("Innangard[panel]: a screen failed while refreshing and was closed: " + e);
                    ShowLayer();
                }
                else if (_open >= 0 && _open < _tabBodies.Count)
                    Broke(_open, _tabBodies[_open], "refresh", e);
            }
        }

        /// <summary>
        /// Scales the whole window by the player's chosen UI scale, shrunk further where the
        /// screen is too small for it, and keeps it on screen.
        /// </summary>
        private void ShowScale()
        {
            if (_panel == null) return;

            var window = (RectTransform)_panel.transform;
            float wanted = FitScale(window, InnGuiSkin.Scale);
            // localScale is written only when the wanted scale changes. _scaledAt starts at -1 and
            // is reset to it by Forget, so the first pass after a build always writes it.
            if (!Mathf.Approximately(wanted, _scaledAt))
            {
                _scaledAt = wanted;
                window.localScale = Vector3.one * wanted;
            }

            KeepOnScreen(window);
        }

        /// <summary>
        /// Shrinks the scale until the window fits inside its parent, and says by how much.
        /// Never larger than <paramref name="wanted"/>, never below 0.1.
        /// </summary>
        internal static float FitScale(RectTransform window, float wanted)
        {
            var parent = window != null ? window.parent as RectTransform : null;
            if (parent == null) return wanted;

            Vector2 available = parent.rect.size;
            Vector2 natural = window.rect.size;          // the window's own size, before any scale is applied
            // Sizes below one unit mean the layout has not been worked out yet, and dividing by
            // them would give nonsense, so the wanted scale is passed through untouched.
            if (available.x < 1f || available.y < 1f || natural.x < 1f || natural.y < 1f) return wanted;

            // 2% inside the edge
            float fits = Mathf.Min(available.x / natural.x, available.y / natural.y) * 0.98f;
            // The result is never above the wanted scale, so a large screen never enlarges the
            // window, and never below 0.1.
            return Mathf.Max(0.1f, Mathf.Min(wanted, fits));
        }

        /// <summary>
        /// Pulls the window back inside whatever it is parented to. Each axis is clamped on its
        /// own, so a window is moved only along an axis on which it is actually off screen.
        /// </summary>
        internal static void KeepOnScreen(RectTransform window)
        {
            var parent = window != null ? window.parent as RectTransform : null;
            if (parent == null) return;

            Vector2 available = parent.rect.size;
            // Only the x scale is read, so this holds only while the scale stays the same on both
            // axes, as ShowScale sets it.
            Vector2 size = window.rect.size * window.localScale.x;   // uniform scale
            Vector2 offset = window.anchoredPosition;
            // The ±slack range treats the anchored position as the window's centre within a parent
            // of the same centre, as the panel is anchored. For a 980-wide window in a 1920-wide
            // parent the slack is 470.
            float slackX = (available.x - size.x) / 2f;
            float slackY = (available.y - size.y) / 2f;

            // Where it fits, leave it there: the player may have dragged it aside
            float x = slackX >= 0f ? Mathf.Clamp(offset.x, -slackX, slackX) : slackX;
            float y = slackY >= 0f ? Mathf.Clamp(offset.y, -slackY, slackY) : slackY;

            // Written only when it moved, since this runs on every refresh.
            if (!Mathf.Approximately(x, offset.x) || !Mathf.Approximately(y, offset.y))
                window.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Sizes the window: a shorter one for a non-member at the merchant gate, otherwise
        /// <see cref="PanelHeight"/>.
        /// </summary>
        private void FitPanelHeight()
        {
            if (_panel == null) return;

            Player player = Player.m_localPlayer;
            float height = _clanOnly && _frithstone != null &&
                           !ClanRoster.IsMember(_frithstone.ClanDataZdo,
                               player != null ? player.GetPlayerID() : 0L)
                ? 548f : PanelHeight;
            var panel = _panel.GetComponent<RectTransform>();
            if (panel != null && !Mathf.Approximately(panel.rect.height, height))
                panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// The settlement's name and rank in the title, an outpost's wash and biome, and the
        /// owning clan's name beneath.
        /// </summary>
        private void ShowTitle()
        {
            if (_title == null) return;

            string name = Innangard.Trade.TradeFeature.Naming
                ? Innangard.Trade.SettlementName.Of(_frithstone) : string.Empty;
            // With naming off, or no name set, the window falls back to the piece's own name.
            _title.text = name.Length > 0 ? name : Localization.instance.Localize("$inn_piece_frithstone");

            bool outpost = Utangard.IsAt(_frithstone);

            var panel = _panel != null ? _panel.GetComponent<Image>() : null;
            if (panel != null) panel.color = outpost ? OutpostWash : Color.white;

            // The outpost sheet is made once, as the panel's first child, and stays hidden
            // until an outpost needs it.
            if (_panel != null)
            {
                if (_outpostSheet == null)
                {
                    // Layer 5 is Unity's built-in UI layer.
                    var sheet = new GameObject("inn_outpost_sheet", typeof(RectTransform)) { layer = 5 };
                    var rect = sheet.GetComponent<RectTransform>();
                    rect.SetParent(_panel.transform, false);
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.offsetMin = new Vector2(6f, 6f);
                    rect.offsetMax = new Vector2(-6f, -6f);
                    // Made the first child so it draws under everything else on the panel. It
                    // ignores layout and takes no clicks, so it neither shifts the header nor
                    // swallows presses.
                    rect.SetAsFirstSibling();

                    var layout = sheet.AddComponent<LayoutElement>();
                    layout.ignoreLayout = true;
                    _outpostSheet = sheet.AddComponent<Image>();
                    _outpostSheet.color = new Color(0.16f, 0.28f, 0.6f, 0.14f);
                    _outpostSheet.raycastTarget = false;
                }
                _outpostSheet.gameObject.SetActive(outpost);
            }

            _title.color = outpost ? OutpostTitle : GUIManager.Instance.ValheimOrange;

            string tier = Localization.instance.Localize(outpost
                ? UtangardRank.NameKey(UtangardRank.Of(_frithstone.LedgerZdo))
                : SettlementTier.NameKey(SettlementTier.Of(_frithstone.LedgerZdo)));
            if (tier.Length > 0) _title.text += "  <size=16><color=#b8ad99>" + tier + "</color></size>";
            if (outpost)
            {
                Utangard.Rule biome = Utangard.RuleAt(_frithstone.transform.position);
                string biomeName = biome != null ? Localization.instance.Localize(biome.BiomeKey) : string.Empty;
                _title.text += "  <size=16>" + string.Format(
                    Localization.instance.Localize("$inn_utangard_tag"), biomeName) + "</size>";
            }

            // The owning clan sits beneath, hidden when there is none.
            ZDO charter = _frithstone.ClanDataZdo;
            bool raised = ClanRoster.Exists(charter);
            _clanTitle.gameObject.SetActive(raised);
            if (raised)
                _clanTitle.text = Localization.instance.Localize("$inn_clan_heading").Replace("{name}", ClanRoster.NameOf(charter));
        }

        private void ShowHeader()
        {
            if (_clanOnly || _stewardOnly || _livingHere == null) return;

            // Residents plus dormant settlers for this stone, with the residents' ids passed to
            // the registry.
            int living = _frithstone.Residents().Count + DormantSettlerRegistry.ForFrithstone(_frithstone, _frithstone.Residents().ConvertAll(s => s.PersistentId)).Count;
            _livingHere.text = string.Format(Localization.instance.Localize("$inn_tend_living_here"), living);

            // A state, not a request: what holds right now.
            bool raid = _frithstone.Alarm.Raid;
            bool attacked = _frithstone.Alarm.UnderAttack;
            bool fighting = raid || attacked;
            bool manual = _frithstone.Alarm.Alert;
            bool on = fighting || manual;

            _frithState.text = Localization.instance.Localize(
                fighting
                    ? (_frithstone.Alarm.GuardFell ? "$inn_tend_frith_broken" : "$inn_tend_frith_under_attack")
                    : (manual ? "$inn_tend_frith_alert" : "$inn_tend_frith_holds"));
            _frithState.color = fighting ? Warning : Muted;

            // The toggle is unusable while a fight is on.
            Say(_alert, manual && !fighting ? "$inn_tend_alert_disable" : "$inn_tend_alert_enable");
            // Lit whenever the alarm is on for any reason, including a fight with the manual alert
            // off.
            Chosen(_alert, on);
            Usable(_alert, !fighting);

            // The same reason in writing, for the member who would otherwise wonder why
            // the button does nothing.
            Hint(_alert.gameObject, fighting ? "$inn_tend_alert_fighting_hint" : null);

            bool recruiting = Utangard.Is(_frithstone.LedgerZdo);
            // Where Utangard.Is holds for the ledger, the recruit button gives way to the note.
            // Each is switched only on change.
            if (_recruit.gameObject.activeSelf == recruiting) _recruit.gameObject.SetActive(!recruiting);
            if (_recruitNote != null && _recruitNote.gameObject.activeSelf != recruiting)
                _recruitNote.gameObject.SetActive(recruiting);
            if (!recruiting)
                Say(_recruit, string.Format(Localization.instance.Localize("$inn_tend_take_someone_in"), _frithstone.RecruitCost));
        }

        internal static void Say(Button button, string text)
        {
            // Hidden buttons too: the dialog's yes button is labelled while the dialog is still hidden.
            Text label = button != null ? button.GetComponentInChildren<Text>(true) : null;
            // A leading "$" marks a localization key; any other text is shown as given. Notice,
            // Hint and Confirm keep the same rule.
            if (label != null) label.text = text.StartsWith("$") ? Localization.instance.Localize(text) : text;
        }

        /// <summary>
        /// Puts a note in the panel's footer for <see cref="NoticeSeconds"/>, or in the
        /// centre of the screen when the panel is not open.
        /// </summary>
        internal static void Notice(string text, bool warning = false)
        {
            if (string.IsNullOrEmpty(text)) return;

            string line = text.StartsWith("$") ? Localization.instance.Localize(text) : text;

            InnangardGui panel = _instance;
            if (panel == null || panel._status == null || panel._panel == null || panel._frithstone == null
                || !panel._panel.activeInHierarchy)
            {
                MessageHud hud = MessageHud.instance;
                if (hud != null) hud.ShowMessage(MessageHud.MessageType.Center, line, 0, null, false, true);
                return;
            }

            panel._notice = line;
            panel._noticeWarning = warning;
            panel._noticeUntil = Time.unscaledTime + NoticeSeconds;
            panel._noticeAt = Time.unscaledTime;
            panel.ShowStatus();
        }

        /// <summary>
        /// Attaches a hover line to a control, or clears one's. A control with no line
        /// carries no <see cref="PanelHint"/> at all.
        /// </summary>
        internal static void Hint(GameObject control, string text)
        {
            if (control == null) return;

            var hint = control.GetComponent<PanelHint>();
            if (string.IsNullOrEmpty(text))
            {
                if (hint != null) hint.Text = null;
                return;
            }
            if (hint == null) hint = control.AddComponent<PanelHint>();
            hint.Text = text.StartsWith("$") ? Localization.instance.Localize(text) : text;
        }

        internal static void Hint(Component control, string text)
        {
            Hint(control != null ? control.gameObject : null, text);
        }

        private string _idle = string.Empty;   // what the footer says with nothing to report

        /// <summary>
        /// The footer shows a fresh notice first, then the hovered control's hint, then a notice
        /// still in date, and otherwise its idle line.
        /// </summary>
        private void ShowStatus()
        {
            if (_status == null) return;

            string line;
            Color color;
            PanelHint hint = PanelHint.Current;

            // A notice wins over a hint only for its first two seconds.
            if (_notice != null && Time.unscaledTime < _noticeUntil && Time.unscaledTime - _noticeAt < 2f)
            {
                line = _notice;
                color = _noticeWarning ? Warning : GUIManager.Instance.ValheimBeige;
            }
            else if (hint != null && hint.isActiveAndEnabled && !string.IsNullOrEmpty(hint.Text))
            {
                line = hint.Text;
                color = GUIManager.Instance.ValheimBeige;
            }
            else if (_notice != null && Time.unscaledTime < _noticeUntil)
            {
                line = _notice;
                color = _noticeWarning ? Warning : GUIManager.Instance.ValheimBeige;
            }
            else
            {
                // An expired notice is dropped here, so it cannot come back when the hint goes
                // away.
                _notice = null;
                line = _idle;
                color = Muted;
            }

            if (_status.text != line) _status.text = line;
            if (_status.color != color) _status.color = color;
        }

        // --- confirmation ------------------------------------------------------------

        internal static void Confirm(string text, string yesLabel, Action yes)
        {
            InnangardGui gui = _instance;
            if (gui == null || gui._panel == null || gui._frithstone == null) return;
            if (gui._confirm == null) gui.BuildConfirm();

            string line = text ?? string.Empty;
            gui._confirmText.text = line.StartsWith("$") ? Localization.instance.Localize(line) : line;

            // Sized to what was said rather than fixed, within limits.
            Text body = gui._confirmText;
            // Measured at full size with best fit off, then best fit is turned back on, so text
            // past the height cap shrinks instead of being cut.
            body.resizeTextForBestFit = false;
            float asNeeded = body.preferredHeight;
            body.resizeTextForBestFit = true;

            RectTransform parchment = (RectTransform)gui._confirmText.transform.parent;
            // 86 leaves room for the buttons and margins. Text needing 60 gives 146, raised to
            // 210; text needing 500 gives 586, capped at 520.
            parchment.sizeDelta = new Vector2(560f, Mathf.Clamp(asNeeded + 86f, 210f, 520f));

            Say(gui._confirmYesButton, string.IsNullOrEmpty(yesLabel) ? "$inn_panel_confirm_yes" : yesLabel);

            gui._confirmYes = yes;
            gui._confirmAt = gui._frithstone;
            // Made the last child so it draws over tab and screen bodies created after it.
            gui._confirm.transform.SetAsLastSibling();
            gui._confirm.SetActive(true);
        }

        /// <summary>
        /// Whether a dialog is waiting for an answer, so Escape means "no" while one is.
        /// </summary>
        internal static bool Confirming => _instance != null && _instance._confirm != null && _instance._confirm.activeSelf;

        /// <summary>
        /// Takes the dialog away unanswered.
        /// </summary>
        internal static void CancelConfirm() => _instance?.HideConfirm();

        private void HideConfirm()
        {
            _confirmYes = null;
            _confirmAt = null;
            if (_confirm != null && _confirm.activeSelf) _confirm.SetActive(false);
        }

        private void BuildConfirm()
        {
            RectTransform overlay = Child("inn_panel_confirm", _panel.transform);
            var dim = overlay.gameObject.AddComponent<Image>();
            dim.color = ModalDim;
            dim.raycastTarget = true;   // nothing beneath it can be clicked while it stands

            RectTransform box = Child("inn_panel_confirm_box", overlay);
            box.anchorMin = new Vector2(0.5f, 0.5f);
            box.anchorMax = new Vector2(0.5f, 0.5f);
            box.pivot = new Vector2(0.5f, 0.5f);
            box.sizeDelta = new Vector2(560f, 210f);
            box.anchoredPosition = Vector2.zero;
            box.gameObject.AddComponent<Image>().color = ModalBox;

            _confirmText = Write(box, string.Empty, FontTitle, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
            _confirmText.resizeTextForBestFit = true;
            _confirmText.resizeTextMinSize = FontNote;
            _confirmText.resizeTextMaxSize = FontTitle;
            Fill(_confirmText.rectTransform);
            // The buttons are centred 40 above the box's bottom and 40 tall, so they reach 60;
            // text starts at 70 to clear them.
            _confirmText.rectTransform.offsetMin = new Vector2(Edge + 6f, TabHeight + 30f);
            _confirmText.rectTransform.offsetMax = new Vector2(-(Edge + 6f), -16f);

            _confirmYesButton = Press(box, string.Empty, 210f, TabHeight, () =>
            {
                // Copied before HideConfirm clears it. Hiding first also lets the action raise a
                // fresh dialog without that one being hidden straight after.
                Action yes = _confirmYes;
                HideConfirm();
                yes?.Invoke();
            });
            Place(_confirmYesButton, -120f);
            Place(Press(box, Localization.instance.Localize("$inn_panel_cancel"), 210f, TabHeight, HideConfirm), 120f);

            _confirm = overlay.gameObject;
            _confirm.SetActive(false);
        }

        /// <summary>Places a button along the bottom of the dialog box, offset from its centre.</summary>
        private static void Place(Button button, float across)
        {
            var rect = (RectTransform)button.transform;
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Buttons 210 wide centred at ±120 leave 30 between them.
            rect.anchoredPosition = new Vector2(across, TabHeight);
        }

        // --- building ---------------------------------------------------------------

        /// <summary>
        /// A strip of page buttons in a column.
        /// </summary>
        internal static PageStrip Pages(RectTransform column, string[] labelKeys,
            System.Action<int> chosen)
        {
            return new PageStrip(column, labelKeys, chosen);
        }

        private bool Build()
        {
            // Built once and then reused; only Forget or a destroyed panel leads to a fresh build.
            if (_panel != null) return true;

            Transform canvas = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
            if (canvas == null || GUIManager.Instance == null) return false;

            _panel = GUIManager.Instance.CreateWoodpanel(canvas, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, PanelHeight, false);
            if (_panel == null) return false;
            _panel.name = "inn_panel";

            // The title strip is the panel's drag handle.
            RectTransform titleStrip = TopStrip("inn_panel_title", Edge, TitleHeight);
            var titleBackdrop = titleStrip.gameObject.AddComponent<Image>();
            titleBackdrop.color = Color.clear;
            titleBackdrop.raycastTarget = true;
            titleStrip.gameObject.AddComponent<PanelDrag>().Window = (RectTransform)_panel.transform;

            _title = Write(titleStrip, Localization.instance.Localize("$inn_piece_frithstone"), FontWindow, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            // The title fills the strip's upper 57% and the clan line the lower 48%, overlapping
            // by 5%.
            _title.rectTransform.anchorMin = new Vector2(0f, 0.43f);
            _title.rectTransform.anchorMax = Vector2.one;
            _title.rectTransform.offsetMin = Vector2.zero;
            _title.rectTransform.offsetMax = Vector2.zero;

            _clanTitle = Write(titleStrip, string.Empty, FontBody, Muted, TextAnchor.MiddleCenter);
            _clanTitle.rectTransform.anchorMin = Vector2.zero;
            _clanTitle.rectTransform.anchorMax = new Vector2(1f, 0.48f);
            _clanTitle.rectTransform.offsetMin = Vector2.zero;
            _clanTitle.rectTransform.offsetMax = Vector2.zero;

            // Close and guide buttons in the top-right corner.
            Corner(_panel.transform, "x", Edge, Close);
            // The guide sits 40 left of the close button, which leaves 8 between the two 32-wide
            // buttons.
            _guideButton = Corner(_panel.transform, "?", 54f, () =>
            {
                if (_guideIndex >= 0) OpenTab(_guideIndex);
            }).gameObject;

            // What belongs to the settlement rather than to any one tab, in a single line.
            RectTransform header = TopStrip("inn_panel_header", Edge + TitleHeight, HeaderHeight);
            _header = header;
            var line = header.gameObject.AddComponent<HorizontalLayoutGroup>();
            line.childAlignment = TextAnchor.MiddleLeft;
            line.childControlWidth = true;
            line.childControlHeight = true;
            line.childForceExpandWidth = false;
            line.childForceExpandHeight = true;
            line.spacing = 12f;

            _livingHere = Write(header, string.Empty, FontBody, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            var livingSize = _livingHere.gameObject.AddComponent<LayoutElement>();
            livingSize.flexibleWidth = 0f;
            livingSize.minWidth = 0f;

            // A thin divider.
            var rule = Child("inn_panel_header_rule", header);
            var ruleArt = rule.gameObject.AddComponent<Image>();
            ruleArt.color = new Color(Muted.r, Muted.g, Muted.b, 0.5f);
            ruleArt.raycastTarget = false;
            var ruleSize = rule.gameObject.AddComponent<LayoutElement>();
            ruleSize.minWidth = 2f;
            ruleSize.preferredWidth = 2f;
            ruleSize.flexibleWidth = 0f;

            // Takes the spare width, so the buttons after it sit at the right end.
            _frithState = Write(header, string.Empty, FontBody, Muted, TextAnchor.MiddleLeft);
            var frithSize = _frithState.gameObject.AddComponent<LayoutElement>();
            frithSize.flexibleWidth = 1f;
            frithSize.minWidth = 0f;

            _alert = Press(header, string.Empty, 220f, FooterHeight, () => _frithstone?.Alarm.RequestToggle());
            _recruit = Press(header, string.Empty, 220f, FooterHeight, () => _frithstone?.Recruit(Player.m_localPlayer));

            _recruitNote = Write(header, Localization.instance.Localize("$inn_utangard_recruit_label"),
                FontNote, Muted, TextAnchor.MiddleCenter);
            _recruitNote.resizeTextForBestFit = true;
            _recruitNote.resizeTextMinSize = FontLeast;
            _recruitNote.resizeTextMaxSize = FontNote;
            var noteSize = _recruitNote.gameObject.AddComponent<LayoutElement>();
            // Same width as the button it replaces.
            noteSize.preferredWidth = 220f;
            noteSize.minWidth = 0f;
            noteSize.flexibleWidth = 0f;
            Hint(_recruitNote.gameObject, "$inn_utangard_recruit_hint");
            _recruitNote.gameObject.SetActive(false);

            // Placed as if the header were shown; Lay moves it up when it is not.
            _tabBar = TopStrip("inn_panel_tabs", Edge + TitleHeight + HeaderHeight + Gap, TabHeight);
            var tabs = _tabBar.gameObject.AddComponent<HorizontalLayoutGroup>();
            tabs.childAlignment = TextAnchor.MiddleLeft;
            tabs.childControlWidth = true;
            tabs.childControlHeight = true;
            tabs.childForceExpandWidth = true;
            tabs.childForceExpandHeight = false;
            tabs.spacing = 6f;

            RectTransform footer = BottomStrip("inn_panel_footer", Edge, FooterHeight);
            _idle = Localization.instance.Localize("$inn_panel_footer");
            _status = Write(footer, _idle, FontNote, Muted, TextAnchor.MiddleLeft);
            _status.resizeTextForBestFit = true;
            _status.resizeTextMinSize = FontLeast;
            _status.resizeTextMaxSize = FontNote;
            _status.raycastTarget = false;
            Fill(_status.rectTransform);

            _body = Child("inn_panel_body", _panel.transform);

            BuildTabs();
            BuildScreens();
            Lay();
            // Counts of tabs, screens and faulted tabs are logged at each build.
            Diagnostics.Log($"Innangard[panel]: built with {_shown.Count} tab(s) and {_screenBodies.Count} full screen(s), {_broken.Count} of them faulted.");
            return true;
        }

        private void BuildTabs()
        {
            _guideIndex = -1;
            foreach (IPanelTab tab in Registered)
            {
                if (!tab.Available) continue;
                // The merchant gate shows only the clan page; the settlements gate only the
                // steward's pages.
                if (_clanOnly && !(tab is ClanTab)) continue;
                if (_stewardOnly && !StewardTab(tab)) continue;

                // The index is taken per pass so each button's click opens its own tab. _shown,
                // _tabButtons and _tabBodies stay parallel, one entry per shown tab; the guide's
                // hidden button also takes its slot.
                int index = _shown.Count;
                _shown.Add(tab);

                GameObject button = GUIManager.Instance.CreateButton(Localization.instance.Localize(tab.LabelKey), _tabBar, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, 170f, 36f);
                var size = button.AddComponent<LayoutElement>();
                size.preferredWidth = 170f;
                size.minWidth = 90f;
                // A lone clan tab keeps a button's width instead of filling the row.
                size.flexibleWidth = _clanOnly ? 0f : 1f;   // a lone clan tab keeps a button's width rather than filling the row
                size.preferredHeight = 36f;

                FitLabel(button.GetComponentInChildren<Text>());
                MouseOnly(button.GetComponent<Button>());
                button.GetComponent<Button>().onClick.AddListener(() => OpenTab(index));
                _tabButtons.Add(button.GetComponent<Button>());

                if (tab is GuideTab)
                {
                    // The guide is opened from the corner button, not from the row.
                    button.SetActive(false);
                    _guideIndex = index;
                }

                RectTransform body = Child("inn_panel_tab_" + index, _body);
                body.gameObject.SetActive(false);
                _tabBodies.Add(body);

                // A tab that throws while building stays in the row, with a line saying it failed
                // in place of its page.
                try { tab.Build(body); }
                catch (Exception e) { Broke(index, body, "build", e); }
            }

            // The corner button appears only when a guide tab made it through the filters above.
            if (_guideButton != null) _guideButton.SetActive(_guideIndex >= 0);
        }

        /// <summary>
        /// The tabs the settlements gate shows.
        /// </summary>
        private static bool StewardTab(IPanelTab tab)
        {
            return tab is WorkBoardTab || tab is GroupTab || tab is StockTab
                || tab is ConstructionTab || tab is SettlementTab || tab is TradeTab || tab is ClanTab
                || tab is GuideTab;
        }

        /// <summary>
        /// Destroys the tab buttons and bodies and builds them again for the current gate.
        /// </summary>
        private void RebuildTabs()
        {
            if (_tabBar == null || _body == null) return;

            // Destroy is deferred, so the old buttons still exist this frame; the lists are
            // cleared next so nothing refers to them again.
            for (int i = _tabBar.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_tabBar.GetChild(i).gameObject);
            foreach (RectTransform body in _tabBodies)
                if (body != null) UnityEngine.Object.Destroy(body.gameObject);
            // Screens are built once per panel and are not rebuilt here, only hidden.
            foreach (RectTransform body in _screenBodies)
                if (body != null) body.gameObject.SetActive(false);

            _over = null;
            _shown.Clear();
            _tabButtons.Clear();
            _tabBodies.Clear();
            _broken.Clear();
            _open = -1;
            _guideIndex = -1;
            BuildTabs();
        }

        private void BuildScreens()
        {
            foreach (IPanelScreen screen in RegisteredScreens)
            {
                _screens.Add(screen);
                // _screens and _screenBodies stay parallel; ShowLayer pairs them by index.
                RectTransform body = Child("inn_panel_screen_" + _screenBodies.Count, _body);
                body.gameObject.SetActive(false);
                _screenBodies.Add(body);
                screen.Build(body);
            }
        }

        /// <summary>
        /// Replaces a page that threw with a line saying so, rather than leaving it half built.
        /// </summary>
        private void Broke(int index, RectTransform body, string doing, Exception ex)
        {
            _broken.Add(index);
            Jotunn.Logger.LogError("Innangard[panel]: the " + _shown[index].LabelKey + " screen threw while " + doing + ": " + ex);

            // Whatever the tab managed to build before it threw is cleared away.
            for (int i = body.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(body.GetChild(i).gameObject);

            try
            {
                var heading = Stack(body, 8f, fits: false, TextAnchor.MiddleCenter, expand: false);
                LayoutElement size = Write(heading, Localization.instance.Localize("$inn_panel_screen_failed"), FontTitle, Warning, TextAnchor.MiddleCenter)
                    .gameObject.AddComponent<LayoutElement>();
                size.preferredWidth = 520f;
                size.preferredHeight = 30f;
            }
            catch (Exception text)
            {
                Jotunn.Logger.LogError("Innangard[panel]: could not even say so: " + text);
            }
        }

        /// <summary>
        /// Opens one tab and has it draw.
        /// </summary>
        private void OpenTab(int index)
        {
            if (index < 0 || index >= _shown.Count) return;

            for (int i = 0; i < _tabBodies.Count; i++)
            {
                bool on = i == index;
                // _tabBodies and _tabButtons must hold one entry for every index in _shown.
                _tabBodies[i].gameObject.SetActive(on);
                Chosen(_tabButtons[i], on, Highlight.Mark.Tab);
            }

            _open = index;
            // Any screen from another tab would otherwise draw over this tab's page.
            _over = null;   // a screen from another tab would draw on top of this one's page

            foreach (RectTransform body in _screenBodies)
                if (body != null) body.gameObject.SetActive(false);

            _tabBar.gameObject.SetActive(true);
            Lay();

            // A failed tab is skipped; a tab that throws here is marked as failed.
            if (_frithstone != null && !_broken.Contains(index))
            {
                try
                {
                    // Opened comes before Refresh, so the first draw sees what opening set up.
                    _shown[index].Opened(_frithstone);
                    _shown[index].Refresh(_frithstone);
                }
                catch (Exception e) { Broke(index, _tabBodies[index], "open", e); }
            }
        }

        // --- primitives --------------------------------------------------------------

        /// <summary>
        /// Stretches to match its parent.
        /// </summary>
        internal static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static RectTransform Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            Fill(rect);
            return rect;
        }

        /// <summary>
        /// A horizontal band along the top of the panel.
        /// </summary>
        private RectTransform TopStrip(string name, float down, float height)
        {
            RectTransform rect = Child(name, _panel.transform);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -down);
            // On stretched anchors, a width delta of -28 insets the strip 14 from each side.
            rect.sizeDelta = new Vector2(-(Edge * 2f), height);
            return rect;
        }

        private RectTransform BottomStrip(string name, float up, float height)
        {
            RectTransform rect = Child(name, _panel.transform);
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, up);
            rect.sizeDelta = new Vector2(-(Edge * 2f), height);
            return rect;
        }

        /// <summary>
        /// A vertical stack of whatever is parented to it.
        ///
        /// With <paramref name="fits"/> the column is pinned to the top edge of its parent and
        /// sized to its content's preferred height.
        /// </summary>
        internal static RectTransform Stack(RectTransform parent, float spacing = 0f, bool fits = false,
            TextAnchor align = TextAnchor.UpperLeft, bool expand = true)
        {
            RectTransform rect = Child("inn_stack", parent);
            var stack = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.childAlignment = align;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = expand;
            stack.childForceExpandHeight = false;
            stack.spacing = spacing;

            if (fits)
            {
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                // Only x is zeroed; the fitter sets the height, and the top edge stays pinned.
                rect.offsetMin = new Vector2(0f, rect.offsetMin.y);
                rect.offsetMax = new Vector2(0f, 0f);

                var size = rect.gameObject.AddComponent<ContentSizeFitter>();
                size.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                size.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }

            return rect;
        }

        /// <summary>
        /// A horizontal run, the other half of <see cref="Stack"/>: a button and the cost
        /// beside it, or a caption and its value.
        /// </summary>
        internal static RectTransform Rows(RectTransform parent, float spacing,
            TextAnchor align = TextAnchor.UpperLeft, bool expand = false)
        {
            RectTransform rect = Child("inn_rows", parent);
            var row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.childAlignment = align;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = expand;
            row.childForceExpandHeight = true;
            row.spacing = spacing;
            return rect;
        }

        /// <summary>
        /// A vertically scrolling page filling <paramref name="body"/>, whose content column
        /// grows with what is put into it. Returns the column to fill; where no scroll view
        /// could be made, a plain fitted stack instead.
        /// </summary>
        internal static RectTransform Scroller(RectTransform body, float spacing = 8f)
        {
            GameObject scroll = GUIManager.Instance.CreateScrollView(body, false, true, 8f, 0f,
                GUIManager.Instance.ValheimScrollbarHandleColorBlock, new Color(0f, 0f, 0f, 0.2f),
                body.rect.width, body.rect.height);
            Fill(scroll.GetComponent<RectTransform>());
            var scrollSize = scroll.AddComponent<LayoutElement>();
            scrollSize.flexibleWidth = 1f;
            scrollSize.flexibleHeight = 1f;
            scrollSize.minHeight = 60f;

            ScrollRect view = scroll.GetComponentInChildren<ScrollRect>();
            // Without a scroll rect and content the page still gets a fitted column, so a tab
            // never has to test for null.
            if (view == null || view.content == null) return Stack(body, spacing, fits: true);

            view.horizontal = false;
            view.vertical = true;
            view.movementType = ScrollRect.MovementType.Clamped;
            view.scrollSensitivity = 90f;
            view.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            if (view.verticalScrollbar != null)
            {
                RectTransform bar = view.verticalScrollbar.GetComponent<RectTransform>();
                if (bar != null)
                {
                    // The bar rides the right edge of the scroll view, above its viewport.
                    bar.SetParent(view.transform, false);
                    bar.anchorMin = new Vector2(1f, 0f);
                    bar.anchorMax = new Vector2(1f, 1f);
                    bar.pivot = new Vector2(1f, 0.5f);
                    bar.anchoredPosition = Vector2.zero;
                    bar.sizeDelta = new Vector2(Edge, 0f);
                    bar.SetAsLastSibling();
                }
                view.verticalScrollbar.direction = Scrollbar.Direction.BottomToTop;
            }

            Fill(view.GetComponent<RectTransform>());
            RectTransform viewport = view.viewport != null ? view.viewport : view.content.parent as RectTransform;
            if (viewport != null)
            {
                Fill(viewport);
                ScrollFit.Keep(view);
                // The viewport clips its rows; add a mask where the template has none.
                if (viewport.GetComponent<RectMask2D>() == null && viewport.GetComponent<Mask>() == null)
                    viewport.gameObject.AddComponent<RectMask2D>();
            }

            RectTransform content = view.content;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = new Vector2(0f, content.offsetMin.y);
            content.offsetMax = new Vector2(0f, 0f);
            content.anchoredPosition = Vector2.zero;

            LayoutGroup group = content.GetComponent<LayoutGroup>();
            if (group != null && !(group is VerticalLayoutGroup))
            {
                // DestroyImmediate rather than Destroy. A layout group allows no second one on the
                // same object, and a deferred destroy would still be there when the vertical group
                // is added.
                UnityEngine.Object.DestroyImmediate(group);
                group = null;
            }
            VerticalLayoutGroup column = group as VerticalLayoutGroup ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
            column.childAlignment = TextAnchor.UpperLeft;
            column.childControlWidth = true;
            column.childControlHeight = true;
            column.childForceExpandWidth = true;
            column.childForceExpandHeight = false;
            column.spacing = spacing;
            column.padding = new RectOffset(4, 4, 4, 4);

            // An existing fitter on the template is reused instead of a second being added.
            ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content;
        }

        /// <summary>
        /// A section heading followed by a column for its content, which is returned.
        /// </summary>
        internal static RectTransform Section(RectTransform column, string titleKey)
        {
            LayoutElement title = Write(column, Localization.instance.Localize(titleKey),
                FontSection, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft)
                .gameObject.AddComponent<LayoutElement>();
            title.preferredHeight = FooterHeight;
            title.minHeight = FooterHeight;
            return Stack(column, 4f, fits: false, expand: true);
        }

        /// <summary>
        /// A soft-dark padded panel on the page, stacking its content vertically.
        /// </summary>
        internal static RectTransform Card(RectTransform parent, float spacing = 2f)
        {
            RectTransform rect = Child("inn_card", parent);
            rect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);

            VerticalLayoutGroup stack = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.childAlignment = TextAnchor.UpperLeft;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            stack.spacing = spacing;
            stack.padding = new RectOffset(10, 10, 8, 8);
            return rect;
        }

        /// <summary>
        /// Heading of a group of lines.
        /// </summary>
        internal static Text Title(RectTransform column, string text)
        {
            Text label = Write(column, text, FontTitle, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            var size = label.gameObject.AddComponent<LayoutElement>();
            size.preferredHeight = 24f;
            size.minHeight = 24f;
            return label;
        }

        internal static Text Note(RectTransform column, string text)
        {
            Text label = Write(column, text, FontNote, Muted, TextAnchor.UpperLeft);
            // Notes grow downward instead of being cut at their box.
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        /// <summary>
        /// Sets an input field's grey placeholder text.
        /// </summary>
        internal static void Placeholder(GameObject field, string text)
        {
            var input = field != null ? field.GetComponent<InputField>() : null;
            if (input != null && input.placeholder is Text hint)
                hint.text = text ?? string.Empty;
        }

        /// <returns>The row so its controls, beside the label, can be added with <see cref="RowWidget.Button"/>.</returns>
        internal static RowWidget Switch(RectTransform column, string labelKey, Action pressed, out Button state)
        {
            RowWidget row = Row(column, labelKey, FooterHeight);
            // A switch starts off; Switched sets the real state.
            state = row.Button("$inn_off", 90f, pressed);
            return row;
        }

        internal static void Switched(Button state, bool on)
        {
            Say(state, on ? "$inn_on" : "$inn_off");
            Chosen(state, on);
        }

        /// <summary>
        /// A grid of <paramref name="across"/> columns that takes the width it is handed and
        /// grows in height with its rows.
        /// </summary>
        internal static RectTransform Grid(RectTransform parent, int across, float cellWidth,
            float cellHeight = 28f)
        {
            RectTransform rect = Child("inn_grid", parent);
            var grid = rect.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(cellWidth, cellHeight);
            grid.spacing = new Vector2(4f, 4f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Fewer than one column is raised to one.
            grid.constraintCount = Mathf.Max(1, across);

            var size = rect.gameObject.AddComponent<ContentSizeFitter>();
            size.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            size.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Free to take the width the column hands it.
            var column = rect.gameObject.AddComponent<LayoutElement>();
            column.minWidth = 0f;
            // A preferred width of 0 means the grid never asks for more than it is given; the
            // flexible width takes the rest.
            column.preferredWidth = 0f;
            column.flexibleWidth = 1f;

            // Keeps the cells fitted to the width the grid actually took.
            GridFit.Keep(rect, cellHeight);

            return rect;
        }

        /// <summary>
        /// A button with a width that stays put rather than following the screen.
        /// </summary>
        internal static Button Press(RectTransform parent, string text, float width, float height, Action clicked)
        {
            GameObject button = GUIManager.Instance.CreateButton(text, parent, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, width, height);
            var layout = button.AddComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.minWidth = width;
            layout.flexibleWidth = 0f;
            layout.preferredHeight = height;
            layout.minHeight = height;

            FitLabel(button.GetComponentInChildren<Text>());
            Button component = button.GetComponent<Button>();
            MouseOnly(component);
            if (clicked != null) component.onClick.AddListener(() => clicked());
            return component;
        }

        /// <summary>
        /// Takes a control out of keyboard navigation, so Tab finishes a field
        /// rather than leaving it.
        /// </summary>
        internal static void MouseOnly(Selectable control)
        {
            if (control == null) return;
            Navigation nav = control.navigation;
            // With navigation off, arrow keys and Tab cannot move the selection onto this control.
            nav.mode = Navigation.Mode.None;
            control.navigation = nav;
        }

        /// <summary>
        /// Marks a button as the selected one of its row, in the standard gold.
        /// </summary>
        internal static void Chosen(Button button, bool chosen)
        {
            Highlight.Set(button, chosen, Highlight.Gold, Highlight.Mark.None);
        }

        /// <summary>Gold <b>and</b> a mark, for an open tab.</summary>
        internal static void Chosen(Button button, bool chosen, Highlight.Mark mark)
        {
            Highlight.Set(button, chosen, Highlight.Gold, mark);
        }

        /// <summary>The given colour rather than gold.</summary>
        internal static void Chosen(Button button, bool chosen, Color colour, Highlight.Mark mark)
        {
            Highlight.Set(button, chosen, colour, mark);
        }

        /// <summary>
        /// Greys a command that cannot be used right now.
        /// </summary>
        internal static void Usable(Button button, bool usable)
        {
            if (button == null) return;

            button.interactable = usable;
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                // The beige is put back only over the greyed colour, so a label given another
                // colour elsewhere keeps it.
                if (!usable) label.color = Highlight.Unusable;
                // Restoring the colour once the command is usable again.
                else if (label.color == Highlight.Unusable) label.color = GUIManager.Instance.ValheimBeige;
            }
        }

        /// <summary>
        /// Letters allowed to shrink rather than spill out of the widget, down to
        /// <see cref="FontLeast"/>.
        /// </summary>
        internal static void FitLabel(Text label)
        {
            if (label == null) return;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            // At size 16 the label may shrink from 16 to 11. At size 9 the range becomes 9 to 11,
            // so a smaller font is never enlarged past its own size and its floor stays at 9.
            label.resizeTextMaxSize = Mathf.Max(FontLeast, label.fontSize);
            label.resizeTextMinSize = Mathf.Min(FontLeast, label.fontSize);
            label.resizeTextForBestFit = true;
        }

        /// <summary>
        /// A small square button in a panel's top-right corner.
        /// </summary>
        internal static Button Corner(Transform parent, string glyph, float fromRight, Action clicked)
        {
            // The close button's centre lands at x -30 and the guide's at -70, both 30 down from
            // the top.
            Button button = GUIManager.Instance.CreateButton(glyph, parent, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-fromRight - Edge - 2f, -30f), 32f, 32f).GetComponent<Button>();
            MouseOnly(button);
            if (clicked != null) button.onClick.AddListener(() => clicked());
            return button;
        }

        /// <summary>
        /// One line with a label on the left and a group of controls on the right, laid out
        /// by a horizontal group so the two never overlap.
        /// </summary>
        internal static RowWidget Row(RectTransform parent, string labelKey = null, float height = 32f)
        {
            RectTransform rect = Child("inn_row", parent);
            var outer = rect.gameObject.AddComponent<LayoutElement>();
            outer.preferredHeight = height;
            outer.minHeight = height;
            outer.flexibleHeight = 0f;

            var stack = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            stack.childAlignment = TextAnchor.MiddleLeft;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = false;
            stack.childForceExpandHeight = true;
            stack.spacing = 8f;

            Text label = Write(rect,
                string.IsNullOrEmpty(labelKey) ? string.Empty : Localization.instance.Localize(labelKey),
                FontBody, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            label.resizeTextForBestFit = true;
            // A row label may shrink to 12, not 11, before it is cut.
            label.resizeTextMinSize = 12;
            label.resizeTextMaxSize = FontBody;
            var labelSize = label.gameObject.AddComponent<LayoutElement>();
            labelSize.minWidth = 0f;
            labelSize.flexibleWidth = 1f;

            RectTransform controls = Child("inn_row_controls", rect);
            var controlsStack = controls.gameObject.AddComponent<HorizontalLayoutGroup>();
            controlsStack.childAlignment = TextAnchor.MiddleRight;
            controlsStack.childControlWidth = true;
            controlsStack.childControlHeight = true;
            controlsStack.childForceExpandWidth = false;
            controlsStack.childForceExpandHeight = false;
            controlsStack.spacing = 6f;
            return new RowWidget(rect, label, controls);
        }

        internal static Text Write(Transform parent, string text, int size, Color color, TextAnchor align)
        {
            Text label = GUIManager.Instance.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, 0f, 0f, false).GetComponent<Text>();
            label.alignment = align;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.resizeTextForBestFit = false;
            return label;
        }

    }
}
