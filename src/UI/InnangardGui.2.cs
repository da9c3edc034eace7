using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    ///     The persistent panel: one frame that stays on screen while the player steps through the tabs.
    ///     A tab bar, the tabs' pages and any full-panel screens are all drawn inside this one frame.
    /// </summary>
    internal sealed class InnangardGui : MonoBehaviour
    {
        /// <summary>Tabs, kept in the order they are registered.</summary>
        private static readonly List<IPanelTab> Registered = new List<IPanelTab>();
        /// <summary>Full-panel screens, kept in the order they are registered.</summary>
        private static readonly List<IPanelScreen> RegisteredScreens = new List<IPanelScreen>();

        private readonly List<IPanelTab> _shown = new List<IPanelTab>();
        private readonly List<Button> _tabButtons = new List<Button>();
        private readonly List<RectTransform> _tabBodies = new List<RectTransform>();
        /// <summary>Tabs whose build or refresh threw; they are not asked again, so one does not flood the log.</summary>
        private readonly HashSet<int> _broken = new HashSet<int>();
        private readonly List<IPanelScreen> _screens = new List<IPanelScreen>();
        private readonly List<RectTransform> _screenBodies = new List<RectTransform>();
        private int _open = -1;
        private float _scaledAt = -1f;

        private static InnangardGui _instance;
        private Frithstone _frithstone;

        private GameObject _panel;
        private RectTransform _tabBar;
        private RectTransform _body;
        private Text _title;
        private Text _clanTitle;
        private Text _livingHere;
        private Text _frithState;
        private Button _alert;
        private Button _recruit;
        /// <summary>The full-panel screen shown in place of the tabs, or null.</summary>
        private IPanelScreen _over;
        private float _nextRefresh;

        /// <summary>The settlement the panel is showing, for a widget drawing outside it. Null when it is shut.</summary>
        internal static Frithstone OpenFor
        {
            get { return _instance != null ? _instance._frithstone : null; }
        }

        /// <summary>
        ///     Open the panel at a settlement on the first tab of the given type.
        /// </summary>
        internal static void ShowTab<TTab>(Frithstone frithstone) where TTab : IPanelTab
        {
            Ensure();
            if (_instance == null || frithstone == null)
            {
                return;
            }

            // Show is called only when the settlement changes. Reopening at the same settlement
            // keeps the current mode and tab. Note that Show with its default flags also leaves
            // clan-only or steward-only mode, which rebuilds the tabs.
            if (_instance._frithstone != frithstone)
            {
                _instance.Show(frithstone);
            }

            // Looks for the first visible tab of that type. If the open mode's filter left none,
            // the panel stays on whatever tab it already shows.
            int index = _instance._shown.FindIndex(tab => tab is TTab);
            if (index >= 0)
            {
                _instance.OpenTab(index);
            }
        }

        internal static void Register(IPanelTab tab)
        {
            // A tab registered twice is kept once. Registered is read only when the tabs are built
            // or rebuilt, so a tab registered after that appears only on a later build.
            if (tab != null && !Registered.Contains(tab))
            {
                Registered.Add(tab);
            }
        }

        internal static void Register(IPanelScreen screen)
        {
            if (screen != null && !RegisteredScreens.Contains(screen))
            {
                RegisteredScreens.Add(screen);
            }
        }

        /// <summary>
        ///     Replace the tabs with a full-panel screen that was built with the panel.
        /// </summary>
        internal static void Raise(IPanelScreen screen, object about)
        {
            if (_instance == null || _instance._panel == null || screen == null)
            {
                return;
            }

            // Only a screen that was built into this panel can be raised. Its page must exist in
            // _screenBodies, at the same index as in _screens.
            if (_instance._screens.IndexOf(screen) < 0)
            {
                return;
            }

            // _over is set before Opened so that anything Opened triggers already sees the screen
            // as up. ShowLayer then swaps the pages and refreshes.
            _instance._over = screen;
            screen.Opened(_instance._frithstone, about);
            _instance.ShowLayer();
        }

        /// <summary>Put the tabs back after a screen has finished with the panel.</summary>
        internal static void Drop()
        {
            if (_instance != null && _instance._over != null)
            {
                _instance._over = null;
                _instance.ShowLayer();
            }
        }

        private void ShowLayer()
        {
            bool raised = _over != null;

            _tabBar.gameObject.SetActive(!raised);

            for (int i = 0; i < _tabBodies.Count; i++)
            {
                _tabBodies[i].gameObject.SetActive(!raised && i == _open);
            }

            for (int i = 0; i < _screenBodies.Count; i++)
            {
                // _screens and _screenBodies are parallel lists, filled together in BuildScreens,
                // so index i picks the page of screen i.
                _screenBodies[i].gameObject.SetActive(raised && _screens[i] == _over);
            }

            Refresh();
        }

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

        /// <summary>Open the panel at this settlement, or close it if it is the one already open.</summary>
        internal static void Toggle(Frithstone frithstone)
        {
            Ensure();
            if (_instance == null)
            {
                return;
            }

            // Any open view of the same settlement closes here, including one opened in clan-only
            // or steward-only mode.
            if (_instance._frithstone == frithstone)
            {
                _instance.Close();
            }
            else
            {
                _instance.Show(frithstone);
            }
        }

        /// <summary>Open on the Clan tab, or close if that is what is already open.</summary>
        internal static void ToggleClan(Frithstone frithstone)
        {
            Ensure();
            if (_instance == null)
            {
                return;
            }

            // A second press closes the panel only if it is already in clan-only mode at this
            // settlement. Otherwise Show switches modes, which rebuilds the tabs.
            if (_instance._frithstone == frithstone && _instance._clanOnly)
            {
                _instance.Close();
                return;
            }

            _instance.Show(frithstone, clanOnly: true);
        }

        /// <summary>Report the answer to a clan application, if the panel is showing that clan.</summary>
        internal static void ClanMembershipApplicationResult(ZDOID rootId, int result)
        {
            // Answers for a clan other than the one on screen are ignored. The message shows only
            // while the panel is at a member of that clan.
            if (_instance == null || _instance._frithstone == null || _instance._frithstone.ClanRootId != rootId)
            {
                return;
            }

            _instance.Refresh();
            // Result 1 means sent, 2 means cancelled, and every other value is reported as failed.
            string key = result == 1
                ? "$inn_clan_application_sent"
                : result == 2
                    ? "$inn_clan_application_cancelled"
                    : "$inn_clan_application_failed";
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize(key));
            }
        }

        private bool _clanOnly;
        private bool _stewardOnly;

        /// <summary>Open on the staff tabs, or close if that is what is already open.</summary>
        internal static void ToggleSteward(Frithstone frithstone)
        {
            Ensure();
            if (_instance == null)
            {
                return;
            }

            if (_instance._frithstone == frithstone && _instance._stewardOnly)
            {
                _instance.Close();
                return;
            }

            _instance.Show(frithstone, stewardOnly: true);
        }

        internal static void CloseIfOpen()
        {
            if (_instance != null && _instance._frithstone != null)
            {
                _instance.Close();
            }
        }

        private static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }

            // The panel lives as a component on the plugin's own GameObject. Before the plugin
            // exists there is nowhere to put it, and every caller then returns quietly.
            GameObject host = InnangardPlugin.Instance != null ? InnangardPlugin.Instance.gameObject : null;
            if (host != null)
            {
                _instance = host.AddComponent<InnangardGui>();
            }
        }

        private void Awake()
        {
            // When Jotunn rebuilds its custom GUI the old canvas, and the panel with it, are gone.
            // Forget drops the stale references so the next Show builds afresh.
            GUIManager.OnCustomGUIAvailable += Forget;
        }

        private void OnDestroy()
        {
            GUIManager.OnCustomGUIAvailable -= Forget;
            // If the component goes while the panel is up, the input block must be lifted here, or
            // the game would stay blocked.
            Release();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>The canvas has gone, so the panel was destroyed with it. Drop our handles to it.</summary>
        private void Forget()
        {
            // Clearing _panel makes the next Build construct everything again. The lists are
            // cleared so their indexes start over with the new pages.
            _panel = null;
            _tabBar = null;
            _body = null;
            _title = null;
            _shown.Clear();
            _tabButtons.Clear();
            _broken.Clear();
            _tabBodies.Clear();
            _screens.Clear();
            _screenBodies.Clear();
            _over = null;
            _open = -1;
            _frithstone = null;
            _scaledAt = -1f;
            // The panel is gone, so input it was holding is given back.
            Release();
        }

        private void Show(Frithstone frithstone, bool clanOnly = false, bool stewardOnly = false)
        {
            // This is compared against the old flags, so it must be read before they are
            // overwritten below.
            bool restyleTabs = _clanOnly != clanOnly || _stewardOnly != stewardOnly;
            bool wasBuilt = _panel != null;
            // The mode flags are set before Build, so a first build already filters tabs by the
            // new mode. Only an existing panel needs the rebuild below.
            _frithstone = frithstone;
            _clanOnly = clanOnly;
            _stewardOnly = stewardOnly;

            try
            {
                if (!Build())
                {
                    // With no canvas the panel did not open. Clearing the settlement makes the
                    // finally block skip taking input and makes Refresh do nothing.
                    _frithstone = null;
                    return;
                }

                if (restyleTabs && wasBuilt)
                {
                    // The panel is hidden while its tab pages are torn down and replaced.
                    // Destroyed children are not removed until the end of the frame.
                    _panel.SetActive(false);
                    RebuildTabs();
                }

                _panel.SetActive(true);
                // Opens the first tab. With no tabs, -1 is rejected by OpenTab and every page
                // stays hidden.
                OpenTab(_shown.Count > 0 ? 0 : -1);
            }
            catch (Exception e)
            {
                // A widget split into tabs does not get to stop the panel opening. The reason is
                // logged; the tabs that were built are there and the ones that were not are not.
                Jotunn.Logger.LogError("Innangard[panel]: the panel failed to open: " + e);
            }
            finally
            {
                // Input is blocked whenever the panel counts as open, even if opening threw part
                // way. Close then releases it.
                if (_frithstone != null)
                {
                    Block();
                }
            }

            // Refresh returns at once when the open failed and _frithstone is null.
            Refresh();
        }

        private void Close()
        {
            // Clearing _frithstone is what marks the panel shut. Update, Refresh and OpenFor all
            // test it.
            _frithstone = null;
            _over = null;
            if (_panel != null)
            {
                _panel.SetActive(false);
            }

            Release();
        }

        /// <summary>
        ///     Take the input while the panel is up, so a click does the page and not the world behind.
        /// </summary>
        private bool _blocking;

        private void Block()
        {
            // _blocking keeps BlockInput calls paired: one true for one false, however often Block
            // or Release is called.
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
            if (ReferenceEquals(_frithstone, null))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Walking more than MaxUseDistance (10 units) from the settlement, the local player or
            // the stone going away, or Escape all close the panel.
            if (player == null || _frithstone == null
                || Vector3.Distance(player.transform.position, _frithstone.transform.position) > MaxUseDistance
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            // Keep the cursor free while the panel is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Redraws are throttled to one every BetweenRefreshes (0.25 s), so at most about four
            // a second. Unscaled time keeps the throttle running even when game time is paused or
            // slowed.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + BetweenRefreshes;
                Refresh();
            }
        }

        /// <summary>Redraw against the settlement as it stands.</summary>
        private void Refresh()
        {
            if (_frithstone == null)
            {
                return;
            }

            // The title, header, scale and height are redrawn outside the try, so a failing tab or
            // screen cannot stop them updating.
            ShowTitle();
            ShowHeader();
            ShowScale();
            FitPanelHeight();

            try
            {
                if (_over != null)
                {
                    _over.Refresh(_frithstone);
                }
                else if (_open >= 0 && _open < _shown.Count && !_broken.Contains(_open))
                {
                    _shown[_open].Refresh(_frithstone);
                }
            }
            catch (Exception e)
            {
                // A failing screen is closed back to the tabs. ShowLayer calls Refresh again, this
                // time with _over null, so the open tab is drawn.
                if (_over != null)
                {
                    _over = null;
                    Jotunn.Logger.LogError("Innangard[panel]: a screen failed while refreshing and was closed: " + e);
                    ShowLayer();
                }
                else if (_open >= 0 && _open < _tabBodies.Count)
                {
                    // A failing tab gets its page replaced by the failure notice and is marked
                    // broken.
                    Broke(_open, _tabBodies[_open], "refresh", e);
                }
            }
        }

        /// <summary>
        ///     Scale the panel to the skin's scale, only when that has changed.
        /// </summary>
        private void ShowScale()
        {
            float scale = InnGuiSkin.Scale;
            // _scaledAt starts at -1, so the first call always applies the scale. After that the
            // transform is touched only when the skin scale moves.
            if (_panel == null || Mathf.Approximately(scale, _scaledAt))
            {
                return;
            }

            _scaledAt = scale;
            _panel.transform.localScale = Vector3.one * scale;
        }

        private void FitPanelHeight()
        {
            if (_panel == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            const float clanHeight = 590f;
            // In clan-only mode, a player who is not a member of the clan gets the shorter 590
            // panel. Members and every other mode get the full PanelHeight of 760. Without a local
            // player the id checked is 0.
            bool isStaffOnly = _clanOnly && _frithstone != null
                && !ClanRoster.IsMember(_frithstone.ClanDataZdo, player != null ? player.GetPlayerID() : 0);
            float height = isStaffOnly ? clanHeight : PanelHeight;

            RectTransform rect = _panel.GetComponent<RectTransform>();
            // The size is set only when it differs, so the throttled refresh does not dirty the
            // layout every time.
            if (rect != null && !Mathf.Approximately(rect.rect.height, height))
            {
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }
        }

        private void ShowTitle()
        {
            if (_title == null)
            {
                return;
            }

            // A settlement gets a name once someone has agreed it one; until then it is named after what it is.
            string name = Innangard.Trade.TradeFeature.Naming ? Innangard.Trade.SettlementName.Of(_frithstone) : string.Empty;
            // An empty name, including the empty result when naming is off, falls back to the
            // piece's own name.
            _title.text = name.Length > 0 ? name : Localization.instance.Localize("$inn_piece_frithstone");

            ZDO clan = _frithstone.ClanDataZdo;
            bool hasClan = ClanRoster.Exists(clan);
            // The clan line is hidden for a settlement with no clan, so the old clan's name does
            // not linger.
            _clanTitle.gameObject.SetActive(hasClan);

            if (hasClan)
            {
                _clanTitle.text = Localization.instance.Localize("$inn_clan_heading").Replace("{name}", ClanRoster.NameOf(clan));
            }
        }

        /// <summary>Who is here and whether the frith is holding; the same answers the other tabs give, without reopening them.</summary>
        private void ShowHeader()
        {
            // The clan and steward views have no header row, so the whole row is hidden rather
            // than left stale.
            if (_clanOnly || _stewardOnly)
            {
                _livingHere.gameObject.SetActive(false);
                _frithState.gameObject.SetActive(false);
                _alert.gameObject.SetActive(false);
                _recruit.gameObject.SetActive(false);
                return;
            }

            _livingHere.gameObject.SetActive(true);
            _frithState.gameObject.SetActive(true);
            _alert.gameObject.SetActive(true);
            _recruit.gameObject.SetActive(true);

            // Counts the residents present plus the dormant settlers the registry returns for this
            // settlement, given the present residents' ids.
            int living = _frithstone.Residents().Count
                + DormantSettlerRegistry.ForFrithstone(_frithstone, _frithstone.Residents().ConvertAll(s => s.PersistentId)).Count;
            _livingHere.text = string.Format(Localization.instance.Localize("$inn_tend_living_here"), living);

            bool raiding = _frithstone.Alarm.Raid;
            bool attacked = _frithstone.Alarm.UnderAttack;
            bool fighting = raiding || attacked;
            // The frith counts as broken in a fight and also when the alarm is only raised.
            // "Fighting" covers a raid or an attack alone.
            bool broken = fighting || _frithstone.Alarm.Alert;
            _frithState.text = Localization.instance.Localize(broken ? "$inn_tend_frith_broken" : "$inn_tend_frith_holds");
            _frithState.color = broken ? Warning : Muted;

            Say(_alert, fighting ? "$inn_tend_alert_fighting" : _frithstone.Alarm.Alert ? "$inn_tend_alert_disable" : "$inn_tend_alert_enable");
            // During a fight the alarm cannot be toggled; the button just says that a fight is on.
            _alert.interactable = !fighting;
            Chosen(_alert, broken);

            Say(_recruit, string.Format(Localization.instance.Localize("$inn_tend_take_someone_in"), _frithstone.RecruitCost));
        }

        /// <summary>
        ///     Set what a button says; text starting with $ is a translation key and is localized.
        /// </summary>
        internal static void Say(Button button, string text)
        {
            Text label = button != null ? button.GetComponentInChildren<Text>() : null;
            if (label != null)
            {
                // Only text starting with $ goes through Localization. Other text, such as already
                // formatted strings, is shown as given.
                label.text = text.StartsWith("$") ? Localization.instance.Localize(text) : text;
            }
        }

        // ---------- construction ----------

        /// <summary>
        ///     The frame, the title and the tab bar. The tabs are built from what they declare; see
        ///     <see cref="Registered"/> and <see cref="IPanelTab"/>. The header - who is here, whether the
        ///     frith holds - sits under the title, over the tab bar.
        /// </summary>
        private bool Build()
        {
            // The panel is built once and kept. Later opens reuse it, and Show rebuilds only the
            // tabs when the mode changes.
            if (_panel != null)
            {
                return true;
            }

            // While GUIManager is gone there is no canvas to build on, and the panel is not asked to exist.
            Transform canvas = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
            // Both the front canvas and the GUIManager instance are needed; every Create call
            // below goes through the instance.
            if (canvas == null || GUIManager.Instance == null)
            {
                return false;
            }

            _panel = GUIManager.Instance.CreateWoodpanel(canvas, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, PanelHeight, true);
            if (_panel == null)
            {
                return false;
            }

            _panel.name = "inn_panel";

            // The title takes the top of the title strip, the clan's name the bottom.
            RectTransform titleBar = TopStrip("inn_panel_title", Edge, TitleHeight);
            _title = Write(titleBar, Localization.instance.Localize("$inn_piece_frithstone"), 22, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            // The title takes the top 57% of the strip and the clan line the bottom 48%, so the
            // two overlap slightly in the middle.
            _title.rectTransform.anchorMin = new Vector2(0f, 0.43f);
            _title.rectTransform.anchorMax = Vector2.one;
            _title.rectTransform.offsetMin = Vector2.zero;
            _title.rectTransform.offsetMax = Vector2.zero;
            _clanTitle = Write(titleBar, string.Empty, 18, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            _clanTitle.rectTransform.anchorMin = Vector2.zero;
            _clanTitle.rectTransform.anchorMax = new Vector2(1f, 0.48f);
            _clanTitle.rectTransform.offsetMin = Vector2.zero;
            _clanTitle.rectTransform.offsetMax = Vector2.zero;

            GameObject close = GUIManager.Instance.CreateButton(
                "x",
                _panel.transform,
                new Vector2(1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(-30f, -30f),
                32f,
                32f);
            close.GetComponent<Button>().onClick.AddListener(Close);

            // Who is here, its state at a glance, and the two things that can be done about the frith:
            // letting someone in and ringing the alarm.
            RectTransform header = TopStrip("inn_panel_header", Edge + TitleHeight, HeaderHeight);
            // One line of controls.
            HorizontalLayoutGroup headRow = header.gameObject.AddComponent<HorizontalLayoutGroup>();
            headRow.childAlignment = TextAnchor.MiddleLeft;
            headRow.childControlWidth = true;
            headRow.childControlHeight = true;
            headRow.childForceExpandWidth = false;
            headRow.childForceExpandHeight = true;
            headRow.spacing = Gap;

            _livingHere = Write(header, string.Empty, 16, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            LayoutElement livingSlot = _livingHere.gameObject.AddComponent<LayoutElement>();
            livingSlot.flexibleWidth = 0f;
            livingSlot.minWidth = 0f;

            _frithState = Write(header, string.Empty, 16, Muted, TextAnchor.MiddleLeft);
            LayoutElement stateSlot = _frithState.gameObject.AddComponent<LayoutElement>();
            stateSlot.flexibleWidth = 1f;
            stateSlot.minWidth = 0f;

            _alert = Press(header, string.Empty, 230f, FooterHeight, delegate { _frithstone?.Alarm.RequestToggle(); });
            _recruit = Press(header, string.Empty, 250f, FooterHeight, delegate { _frithstone?.Recruit(Player.m_localPlayer); });

            // The tab bar starts 14 + 64 + 34 + 8 = 120 below the top edge, one Gap under the
            // header.
            _tabBar = TopStrip("inn_panel_tabs", Edge + TitleHeight + HeaderHeight + Gap, TabHeight);
            HorizontalLayoutGroup tabRow = _tabBar.gameObject.AddComponent<HorizontalLayoutGroup>();
            tabRow.childAlignment = TextAnchor.MiddleLeft;
            tabRow.childControlWidth = true;
            tabRow.childControlHeight = true;
            // Equal width per tab so labels wrap the same
            tabRow.childForceExpandWidth = true;
            tabRow.childForceExpandHeight = false;
            tabRow.spacing = 6f;

            // A line of help along the bottom of the frame, there whichever tab is open.
            Fill(Write(BottomStrip("inn_panel_footer", Edge, FooterHeight), Localization.instance.Localize("$inn_tend_hints"), 14, Muted, TextAnchor.MiddleLeft).rectTransform);

            _body = Child("inn_panel_body", _panel.transform);
            // The body's bottom sits 14 + 30 + 8 = 52 above the frame's bottom, clearing the
            // footer.
            _body.offsetMin = new Vector2(Edge, Edge + FooterHeight + Gap);
            // The body's top sits 14 + 64 + 34 + 40 + 2 × 8 = 168 below the frame's top. At the
            // full 760 height that leaves a body 540 tall.
            _body.offsetMax = new Vector2(-Edge, -(Edge + TitleHeight + HeaderHeight + TabHeight + 2f * Gap));

            // The tabs are built before the screens, so tab pages come first among the body's
            // children. RebuildTabs destroys every body child, though.
            BuildTabs();
            BuildScreens();
            Jotunn.Logger.LogInfo("Innangard[panel]: built with " + _shown.Count + " tab(s) and "
                + _screenBodies.Count + " full screen(s), " + _broken.Count + " of them faulted.");
            return true;
        }

        private void BuildTabs()
        {
            foreach (IPanelTab tab in Registered)
            {
                if (!tab.Available)
                {
                    continue;
                }
                // In clan-only mode the Clan tab is the only one kept.
                if (_clanOnly && !(tab is ClanTab))
                {
                    continue;
                }
                if (_stewardOnly && !StewardTab(tab))
                {
                    continue;
                }

                // The index is taken before Add, so it equals this tab's position in _shown,
                // _tabButtons and _tabBodies. Those three lists must stay parallel. The lambda
                // below captures this per-iteration copy.
                int index = _shown.Count;
                _shown.Add(tab);

                GameObject button = GUIManager.Instance.CreateButton(
                    Localization.instance.Localize(tab.LabelKey),
                    _tabBar,
                    new Vector2(0, 0.5f),
                    new Vector2(0, 0.5f),
                    Vector2.zero,
                    170f,
                    36f);
                LayoutElement slot = button.AddComponent<LayoutElement>();
                slot.preferredWidth = 170f;
                slot.minWidth = 90f;
                // The clan branch border should look like one enclosed tab, not a full-width row.
                slot.flexibleWidth = _clanOnly ? 0f : 1f;
                slot.preferredHeight = 36f;
                button.GetComponent<Button>().onClick.AddListener(() => OpenTab(index));
                _tabButtons.Add(button.GetComponent<Button>());

                RectTransform page = Child("inn_panel_tab_" + index, _body);
                page.gameObject.SetActive(false);
                _tabBodies.Add(page);

                // A tab whose Build throws is still listed and keeps its button. Its page shows
                // the failure notice, and it is never asked to open or refresh.
                try
                {
                    tab.Build(page);
                }
                catch (Exception e)
                {
                    Broke(index, page, "build", e);
                }
            }
        }

        /// <summary>The tabs shown when the panel is opened for stewarding: staff, stock, construction, trade, household, clan and the guide.</summary>
        private static bool StewardTab(IPanelTab tab)
        {
            return tab is WorkBoardTab || tab is StockTab || tab is ConstructionTab || tab is TradeTab
                || tab is HouseholdTab || tab is ClanTab || tab is GuideTab;
        }

        private void RebuildTabs()
        {
            if (_tabBar == null || _body == null)
            {
                return;
            }

            // Children are removed back to front, so the indexes of the ones still to go do not
            // shift.
            for (int i = _tabBar.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_tabBar.GetChild(i).gameObject);
            }

            // This clears the body's children, screen pages included. _screens and _screenBodies
            // are cleared and built again below.
            for (int i = _body.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_body.GetChild(i).gameObject);
            }

            _shown.Clear();
            _tabButtons.Clear();
            _tabBodies.Clear();
            _broken.Clear();
            _screens.Clear();
            _screenBodies.Clear();
            // -1 means no tab is open until Show opens one.
            _open = -1;
            BuildTabs();
            BuildScreens();
        }

        /// <summary>Full-panel screens, each built on its own hidden page beside the tabs.</summary>
        private void BuildScreens()
        {
            foreach (IPanelScreen screen in RegisteredScreens)
            {
                // Screens are not filtered by Available or by mode; every registered screen gets a
                // hidden page.
                _screens.Add(screen);
                RectTransform page = Child("inn_panel_screen_" + _screenBodies.Count, _body);
                page.gameObject.SetActive(false);
                _screenBodies.Add(page);
                screen.Build(page);
            }
        }

        /// <summary>
        ///     A tab that threw says so once and stays there, in the colour the rest of the panel uses
        ///     for a warning. The reason is in the log.
        /// </summary>
        private void Broke(int index, RectTransform body, string doing, Exception ex)
        {
            // Broken marks are cleared only when the tabs are rebuilt or the canvas is forgotten.
            // Until then the tab stays on its notice.
            _broken.Add(index);
            Jotunn.Logger.LogError("Innangard[panel]: the " + _shown[index].LabelKey + " screen threw while " + doing + ": " + ex);

            // Whatever the tab had built is cleared off its page before the notice goes on.
            for (int i = body.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(body.GetChild(i).gameObject);
            }

            // If even the notice cannot be drawn, that is logged and the page is left empty. The
            // caller still gets back normally.
            try
            {
                RectTransform column = Stack(body, Gap, fits: false, align: TextAnchor.MiddleCenter, expand: false);
                LayoutElement slot = Write(column, Localization.instance.Localize("$inn_panel_screen_failed"), 18, Warning, TextAnchor.MiddleCenter).gameObject.AddComponent<LayoutElement>();
                slot.preferredWidth = 520f;
                slot.preferredHeight = FooterHeight;
            }
            catch (Exception inner)
            {
                Jotunn.Logger.LogError("Innangard[panel]: could not even say so: " + inner);
            }
        }

        private void OpenTab(int index)
        {
            // Indexes out of range, including -1 from Show when there are no tabs, change nothing.
            if (index < 0 || index >= _shown.Count)
            {
                return;
            }

            for (int i = 0; i < _tabBodies.Count; i++)
            {
                bool on = i == index;
                _tabBodies[i].gameObject.SetActive(on);
                // _tabButtons and _tabBodies have the same length because BuildTabs adds one of
                // each per tab.
                Chosen(_tabButtons[i], on, Highlight.Mark.Tab);
            }

            _open = index;
            // A screen that was up is gone; the tabs are what the panel shows now.
            _over = null;

            for (int i = 0; i < _screenBodies.Count; i++)
            {
                _screenBodies[i].gameObject.SetActive(false);
            }

            _tabBar.gameObject.SetActive(true);

            if (_frithstone != null && !_broken.Contains(index))
            {
                try
                {
                    // Opened runs before the first Refresh, so a tab can set itself up for this
                    // settlement before it draws.
                    _shown[index].Opened(_frithstone);
                    _shown[index].Refresh(_frithstone);
                }
                catch (Exception e)
                {
                    Broke(index, _tabBodies[index], "open", e);
                }
            }
        }

        // ---------- the layer: building the thing out of what Jotunn gives you ----------

        /// <summary>Stretch a rectangle over the whole of its parent.</summary>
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
            // Layer 5 is Unity's built-in UI layer.
            GameObject child = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            RectTransform rect = child.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            Fill(rect);
            return rect;
        }

        /// <summary>A strip across the panel, <paramref name="down"/> below its top edge.</summary>
        private RectTransform TopStrip(string name, float down, float height)
        {
            RectTransform strip = Child(name, _panel.transform);
            strip.anchorMin = new Vector2(0f, 1f);
            strip.anchorMax = new Vector2(1f, 1f);
            strip.pivot = new Vector2(0.5f, 1f);
            strip.anchoredPosition = new Vector2(0f, -down);
            // A negative width delta against stretched anchors insets the strip by Edge on each
            // side: 980 - 28 = 952 wide.
            strip.sizeDelta = new Vector2(-2f * Edge, height);
            return strip;
        }

        /// <summary>A strip across the panel, <paramref name="up"/> above its bottom edge.</summary>
        private RectTransform BottomStrip(string name, float up, float height)
        {
            RectTransform strip = Child(name, _panel.transform);
            strip.anchorMin = new Vector2(0f, 0f);
            strip.anchorMax = new Vector2(1f, 0f);
            strip.pivot = new Vector2(0.5f, 0f);
            strip.anchoredPosition = new Vector2(0f, up);
            strip.sizeDelta = new Vector2(-2f * Edge, height);
            return strip;
        }

        /// <summary>Children stack in order, top to bottom; with <paramref name="fits"/> the stack grows to what it holds.</summary>
        internal static RectTransform Stack(RectTransform parent, float spacing, bool fits, TextAnchor align = TextAnchor.UpperLeft, bool expand = true)
        {
            RectTransform stack = Child("inn_stack", parent);
            VerticalLayoutGroup box = stack.gameObject.AddComponent<VerticalLayoutGroup>();
            box.childAlignment = align;
            box.childControlWidth = true;
            box.childControlHeight = true;
            box.childForceExpandWidth = expand;
            box.childForceExpandHeight = false;
            box.spacing = spacing;
            if (fits)
            {
                // Grows to what is stacked, under whatever stack it is in, which is what lets a widget
                // be dropped somewhere and told nothing about its size.
                stack.anchorMin = new Vector2(0f, 1f);
                stack.anchorMax = new Vector2(1f, 1f);
                stack.pivot = new Vector2(0.5f, 1f);
                // Only the horizontal offsets are zeroed. The ContentSizeFitter below then owns
                // the height.
                stack.offsetMin = new Vector2(0f, stack.offsetMin.y);
                stack.offsetMax = new Vector2(0f, 0f);

                ContentSizeFitter size = stack.gameObject.AddComponent<ContentSizeFitter>();
                size.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                size.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return stack;
        }

        /// <summary>Children in a line, left to right.</summary>
        internal static RectTransform Rows(RectTransform parent, float spacing, TextAnchor align = TextAnchor.UpperLeft, bool expand = false)
        {
            RectTransform row = Child("inn_rows", parent);
            HorizontalLayoutGroup box = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            box.childAlignment = align;
            box.childControlWidth = true;
            box.childControlHeight = true;
            box.childForceExpandWidth = expand;
            box.childForceExpandHeight = true;
            box.spacing = spacing;
            return row;
        }

        /// <summary>
        ///     A vertical scroll area filling <paramref name="body"/>, and the stack inside it that the
        ///     content goes in.
        /// </summary>
        internal static RectTransform Scroller(RectTransform body, float spacing = 8f)
        {
            // The scroll view is created at the body's current size. Fill below makes it follow
            // the body after that.
            GameObject scroller = GUIManager.Instance.CreateScrollView((Transform)body, false, true,
                Gap, 0f, GUIManager.Instance.ValheimScrollbarHandleColorBlock,
                new Color(0f, 0f, 0f, 0.2f), body.rect.width, body.rect.height);
            Fill(scroller.GetComponent<RectTransform>());

            LayoutElement slot = scroller.AddComponent<LayoutElement>();
            slot.flexibleWidth = 1f;
            slot.flexibleHeight = 1f;
            slot.minHeight = 60f;

            ScrollRect scroll = scroller.GetComponentInChildren<ScrollRect>();
            if (scroll == null || scroll.content == null)
            {
                // When the scroll view lacks a ScrollRect or content, a plain growing stack in the
                // body is returned, so callers still get somewhere to put things.
                return Stack(body, spacing, true);
            }

            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 45f;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            if (scroll.verticalScrollbar != null)
            {
                // Slim rail along the right edge of the scroll area.
                RectTransform scrollBar = scroll.verticalScrollbar.GetComponent<RectTransform>();
                if (scrollBar != null)
                {
                    scrollBar.SetParent(scroll.transform, false);
                    scrollBar.anchorMin = new Vector2(1f, 0f);
                    scrollBar.anchorMax = new Vector2(1f, 1f);
                    scrollBar.pivot = new Vector2(1f, 0.5f);
                    scrollBar.anchoredPosition = Vector2.zero;
                    scrollBar.sizeDelta = new Vector2(Edge, 0f);
                    scrollBar.SetAsLastSibling();
                }

                scroll.verticalScrollbar.direction = Scrollbar.Direction.BottomToTop;
            }

            Fill(scroll.GetComponent<RectTransform>());

            RectTransform view = scroll.viewport != null ? scroll.viewport : scroll.content.parent as RectTransform;
            if (view != null)
            {
                Fill(view);
                ScrollFit.Keep(scroll);
                // A clipping mask is added only if none is there, since Mask and RectMask2D on one
                // object would clip twice.
                if (view.GetComponent<RectMask2D>() == null && view.GetComponent<Mask>() == null)
                {
                    view.gameObject.AddComponent<RectMask2D>();
                }
            }

            RectTransform content = scroll.content;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = new Vector2(0f, content.offsetMin.y);
            content.offsetMax = new Vector2(0f, 0f);
            content.anchoredPosition = Vector2.zero;

            // The stack goes in the content, growing downwards.
            LayoutGroup contentLayout = content.GetComponent<LayoutGroup>();
            if (contentLayout != null && !(contentLayout is VerticalLayoutGroup))
            {
                // The old group is removed at once, because the VerticalLayoutGroup is added in
                // this same call and a deferred Destroy would leave both in place until the end of
                // the frame.
                UnityEngine.Object.DestroyImmediate(contentLayout);
                contentLayout = null;
            }

            VerticalLayoutGroup box = contentLayout as VerticalLayoutGroup ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
            box.childAlignment = TextAnchor.UpperLeft;
            box.childControlWidth = true;
            box.childControlHeight = true;
            box.childForceExpandWidth = true;
            box.childForceExpandHeight = false;
            box.spacing = spacing;
            // Half a Gap, 4 units, of padding on every side of the content.
            box.padding = new RectOffset((int)(Gap / 2f), (int)(Gap / 2f), (int)(Gap / 2f), (int)(Gap / 2f));

            // An existing fitter is reused and reset to grow with the content's preferred height.
            ContentSizeFitter fit = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content;
        }

        /// <summary>A heading, and the stack under it that its rows go in.</summary>
        internal static RectTransform Section(RectTransform column, string titleKey)
        {
            Text title = Write(column, Localization.instance.Localize(titleKey), 20, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            LayoutElement slot = title.gameObject.AddComponent<LayoutElement>();
            slot.preferredHeight = 30f;
            slot.minHeight = 30f;

            return Stack(column, 4f, false);
        }

        /// <summary>A block with a raised background: rows of one subject, drawn together.</summary>
        internal static RectTransform Card(RectTransform parent, float spacing = 2f)
        {
            RectTransform card = Child("inn_card", parent);
            Image back = card.gameObject.AddComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0.22f);

            VerticalLayoutGroup box = card.gameObject.AddComponent<VerticalLayoutGroup>();
            box.childAlignment = TextAnchor.UpperLeft;
            box.childControlWidth = true;
            box.childControlHeight = true;
            box.childForceExpandWidth = true;
            box.childForceExpandHeight = false;
            box.spacing = spacing;
            // The card's padding is 10 on the left and right and 8 on the top and bottom.
            box.padding = new RectOffset((int)Gap + 2, (int)Gap + 2, (int)Gap, (int)Gap);

            return card;
        }

        internal static Text Title(RectTransform column, string text)
        {
            Text title = Write(column, text, 17, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            LayoutElement slot = title.gameObject.AddComponent<LayoutElement>();
            slot.preferredHeight = 24f;
            slot.minHeight = 24f;

            return title;
        }

        internal static Text Note(RectTransform column, string text)
        {
            Text note = Write(column, text, 14, Muted, TextAnchor.UpperLeft);
            note.verticalOverflow = VerticalWrapMode.Overflow;
            return note;
        }

        /// <summary>The colour a chosen button is marked with.</summary>
        internal static readonly Color Picked = new Color(1f, 0.82f, 0.42f, 0.85f);

        internal static RowWidget Switch(RectTransform column, string labelKey, System.Action pressed, out Button state)
        {
            RowWidget row = Row(column, labelKey, FooterHeight);
            // The switch starts showing off. Switched sets the real state.
            state = row.Button("$inn_off", 90f, pressed);
            return row;
        }

        internal static void Switched(Button state, bool on)
        {
            Say(state, on ? "$inn_on" : "$inn_off");
            Chosen(state, on);
        }

        /// <summary>A grid the widgets are dealt into in the order they are added.</summary>
        internal static RectTransform Grid(RectTransform parent, int across, float cellWidth, float cellHeight = 28f)
        {
            RectTransform grid = Child("inn_grid", parent);
            GridLayoutGroup cells = grid.gameObject.AddComponent<GridLayoutGroup>();
            cells.cellSize = new Vector2(cellWidth, cellHeight);
            cells.spacing = new Vector2(Gap / 2f, Gap / 2f);
            cells.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // A count of 0 or less is raised to one column, since the grid needs at least one.
            cells.constraintCount = Mathf.Max(1, across);

            // Sizes to the cells it is dealt, and across to the space it is given.
            ContentSizeFitter sizeToCells = grid.gameObject.AddComponent<ContentSizeFitter>();
            sizeToCells.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            sizeToCells.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            LayoutElement howWide = grid.gameObject.AddComponent<LayoutElement>();
            howWide.minWidth = 0f;
            // Zero preferred width with flexible width 1 makes the grid take whatever width its
            // parent gives, rather than asking for the width of its cells.
            howWide.preferredWidth = 0f;
            howWide.flexibleWidth = 1f;

            // GridFit is handed the cell height alongside the grid.
            GridFit.Keep(grid, cellHeight);
            return grid;
        }

        internal static Button Press(RectTransform parent, string text, float width, float height, System.Action clicked)
        {
            GameObject button = GUIManager.Instance.CreateButton(
                text,
                parent,
                new Vector2(0f, 0.5f),
                new Vector2(0f, 0.5f),
                Vector2.zero,
                width,
                height);

            LayoutElement slot = button.AddComponent<LayoutElement>();
            slot.preferredWidth = width;
            slot.minWidth = width;
            slot.flexibleWidth = 0f;
            slot.preferredHeight = height;
            slot.minHeight = height;

            // The label wraps within the button and keeps its font size.
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Truncate;
                label.resizeTextForBestFit = false;
            }

            Button result = button.GetComponent<Button>();
            // A null action leaves the button with no listener.
            if (clicked != null)
            {
                result.onClick.AddListener(() => clicked());
            }

            return result;
        }

        /// <summary>Mark or unmark a button as the one chosen.</summary>
        internal static void Chosen(Button button, bool chosen)
        {
            Highlight.Set(button, chosen, Picked, Highlight.Mark.None);
        }

        internal static void Chosen(Button button, bool chosen, Highlight.Mark mark)
        {
            Highlight.Set(button, chosen, Picked, mark);
        }

        internal static void Chosen(Button button, bool chosen, Color colour, Highlight.Mark mark)
        {
            Highlight.Set(button, chosen, colour, mark);
        }

        /// <summary>Gray a button out when the thing it would do is not available.</summary>
        internal static void Usable(Button button, bool usable)
        {
            if (button == null)
            {
                return;
            }

            button.interactable = usable;
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                if (!usable)
                {
                    // A button that cannot be pressed shows it in its label's colour too.
                    label.color = Highlight.Unusable;
                }
                else if (label.color == Highlight.Unusable)
                {
                    label.color = GUIManager.Instance.ValheimBeige;
                }
            }
        }

        /// <summary>
        ///     One line: the label the widgets on it are for, and the controls that follow it. The controls go
        ///     in a strip that hugs their row at their own width: a button is only ever as wide as its label,
        ///     however much room the line has, and the line's room belongs to the label.
        /// </summary>
        internal static RowWidget Row(RectTransform parent, string labelKey, float height = 32f)
        {
            RectTransform line = Child("inn_row", parent);
            LayoutElement struts = line.gameObject.AddComponent<LayoutElement>();
            // The line is fixed at its height, so rows stack at an even pitch in a vertical
            // layout.
            struts.preferredHeight = height;
            struts.minHeight = height;
            struts.flexibleHeight = 0f;

            HorizontalLayoutGroup row = line.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = true;
            row.spacing = Gap;

            Text label = Write(line,
                string.IsNullOrEmpty(labelKey) ? string.Empty : Localization.instance.Localize(labelKey),
                16,
                GUIManager.Instance.ValheimBeige,
                TextAnchor.MiddleLeft);
            LayoutElement slot = label.gameObject.AddComponent<LayoutElement>();
            slot.minWidth = 0f;
            // The label takes all the spare width. The controls' strip has no LayoutElement and
            // stays at its own preferred width.
            slot.flexibleWidth = 1f;

            // The controls' strip sits at the right end of the line, after the label.
            RectTransform controls = Child("inn_row_controls", line);
            HorizontalLayoutGroup strip = controls.gameObject.AddComponent<HorizontalLayoutGroup>();
            strip.childAlignment = TextAnchor.MiddleRight;
            strip.childControlWidth = true;
            strip.childControlHeight = true;
            strip.childForceExpandWidth = false;
            strip.childForceExpandHeight = false;
            strip.spacing = 6f;

            return new RowWidget(line, label, controls);
        }

        internal static Text Write(Transform parent, string text, int size, Color color, TextAnchor align)
        {
            GameObject created = GUIManager.Instance.CreateText(
                text,
                parent,
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                Vector2.zero,
                GUIManager.Instance.AveriaSerifBold,
                size,
                color,
                true,
                Color.black,
                0f,
                0f,
                false);

            Text result = created.GetComponent<Text>();
            result.alignment = align;
            result.horizontalOverflow = HorizontalWrapMode.Wrap;
            result.verticalOverflow = VerticalWrapMode.Truncate;
            // Text keeps its given size and wraps; anything past the rect's height is cut off.
            // Note overrides this to overflow.
            result.resizeTextForBestFit = false;
            return result;
        }

        /// <summary>Colours for quiet text and for warnings.</summary>
        internal static readonly Color Muted = new Color(0.72f, 0.68f, 0.6f);
        internal static readonly Color Warning = new Color(1f, 0.616f, 0.616f);
    }
}
