/*
 * Runs the in-world market stall: hovering shows the nearest frithstone's trading status, and
 * using it opens one shared window holding that stone's market tab. The window component is added
 * to the plugin's object on first use and kept in a static instance, so every stall reuses it. Its
 * wood panel is built once and rebuilt after Forget drops the references when the custom GUI
 * becomes available again. While a stone is set, Update closes the window on any loss or distance,
 * keeps input blocked and refreshes the tab. The _blocking flag pairs each BlockInput(true) with
 * one BlockInput(false).
 */
using Innangard.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.Merchant
{
    /// <summary>The stand a market is traded at: it sells for the nearest frithstone within
    /// reach and keeps no state of its own.</summary>
    internal sealed class MarketStall : MonoBehaviour, Interactable, Hoverable
    {
        private Piece _piece;

        private void Awake() => _piece = GetComponent<Piece>();

        private void Start()
        {
            var nv = GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) MarketStallDecor.Apply(transform);
        }

        /// <summary>The market this stall sells for: the nearest frithstone within seventy
        /// metres, or null when there is none.</summary>
        internal Frithstone Stone
        {
            get
            {
                var stone = Frithstone.NearestTo(transform.position, 0);
                // Distance is horizontal only, so height is ignored: a stone 71 metres away across
                // the ground gives null even though NearestTo found it.
                return stone != null && Utils.DistanceXZ(stone.transform.position, transform.position) <= 70f ? stone : null;
            }
        }

        public string GetHoverName() => Localization.instance.Localize("$inn_piece_market");

        public float GetHoverOffset() => 1f;

        public string GetHoverText()
        {
            var label = "$inn_piece_market";
            var stone = Stone;
            // Without a stone, the hover shows only the label and the no-stone line, with no Use
            // prompt.
            if (stone == null) return Localization.instance.Localize(label + "\n$inn_market_no_stone");

            // The status is read fresh from the stone's ZDO each time the hover text is asked for.
            var status = MerchantVisit.Describe(MerchantVisit.Read(stone.Net.GetZDO()));
            return Localization.instance.Localize(label) + "\n" + status +
                   Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $inn_market_open");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holds and other humanoids are refused with false, so only a single press by the
            // local player goes further.
            if (hold || user != Player.m_localPlayer) return false;

            var stone = Stone;
            if (stone == null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                                             Localization.instance.Localize("$inn_market_no_stone"));
                // Refusals still return true, so the use counts as handled and only the centre
                // message appears.
                return true;
            }

            if (!MerchantVisit.MayTrade(stone, Player.m_localPlayer.GetPlayerID()))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                                             Localization.instance.Localize("$inn_merchant_not_yours"));
                return true;
            }

            MarketStallPanel.Open(stone, this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>The market's page as a window of its own, opened from the stall: the same
    /// <see cref="MarketTab"/> a market settlement shows in its charter. Built on first use;
    /// it closes when the player walks off or presses Escape.</summary>
    internal sealed class MarketStallPanel : MonoBehaviour
    {
        /// <summary>
        /// Measured in 3D from player to stall, unlike the 70 metre horizontal reach from stall to
        /// stone.
        /// </summary>
        private const float MaxUseDistance = 8f;

        /// <summary>
        /// One window for all stalls; opening from another stall retargets it.
        /// </summary>
        private static MarketStallPanel _instance;

        private GameObject _panel;
        private MarketTab _tab;
        private Frithstone _stone;
        private MarketStall _stall;
        private float _nextRefresh;
        private bool _blocking;

        internal static void Open(Frithstone stone, MarketStall stall)
        {
            if (_instance == null)
            {
                var host = InnangardPlugin.Instance != null ? InnangardPlugin.Instance.gameObject : null;
                // With no plugin instance, Open does nothing and no window appears.
                if (host == null) return;
                _instance = host.AddComponent<MarketStallPanel>();
            }
            _instance.Show(stone, stall);
        }

        private void Awake() => Jotunn.Managers.GUIManager.OnCustomGUIAvailable += Forget;

        private void OnDestroy()
        {
            Jotunn.Managers.GUIManager.OnCustomGUIAvailable -= Forget;
            Release();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// References are dropped, not destroyed, so the next Show builds a fresh panel; input is
        /// released first so the block is not left on.
        /// </summary>
        private void Forget() { Release(); _panel = null; _tab = null; _stone = null; _stall = null; }

        private void Show(Frithstone stone, MarketStall stall)
        {
            // If the GUI layer is not ready, Show returns without setting a stone, so Update stays
            // idle.
            if (!Build()) return;

            _stone = stone;
            _stall = stall;
            _panel.SetActive(true);

            var rt = _panel.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.localScale = Vector3.one * InnangardGui.FitScale(rt, InnGuiSkin.Scale);
                InnangardGui.KeepOnScreen(rt);
            }

            // Guarded so that reopening from another stall while already open does not block input
            // a second time.
            if (!_blocking)
            {
                _blocking = true;
                Jotunn.Managers.GUIManager.BlockInput(true);
            }

            // The tab gets its first fill here, before Update's timed refreshes.
            _tab.Opened(stone);
        }

        private void Close()
        {
            _stone = null;
            _stall = null;
            if (_panel != null) _panel.SetActive(false);
            Release();
        }

        private void Release()
        {
            if (!_blocking) return;
            _blocking = false;
            Jotunn.Managers.GUIManager.BlockInput(false);
        }

        private void Update()
        {
            // A plain null reference means the window is closed; a destroyed stone is not caught
            // here, so it reaches the close check below.
            if (ReferenceEquals(_stone, null)) return;

            var player = Player.m_localPlayer;
            // The panel closes when the stall is destroyed, the stone or its view is gone, the player
            // is more than 8 away, or Escape is pressed.
            if (player == null || _stall == null || _stone == null || !_stone.Net.IsValid() ||
                Vector3.Distance(player.transform.position, _stall.transform.position) > MaxUseDistance ||
                Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            if (!_blocking)
            {
                _blocking = true;
                Jotunn.Managers.GUIManager.BlockInput(true);
            }

            if (Time.unscaledTime < _nextRefresh) return;
            // Unscaled time keeps the half-second refresh going even while game time is slowed or
            // paused.
            _nextRefresh = Time.unscaledTime + 0.5f;
            _tab.Refresh(_stone);
        }

        private bool Build()
        {
            // Built only once; later calls just report success while the panel exists.
            if (_panel != null) return true;

            var parent = Jotunn.Managers.GUIManager.CustomGUIFront != null ? Jotunn.Managers.GUIManager.CustomGUIFront.transform : null;
            // Returns false until Jotunn's front GUI layer and manager both exist.
            if (parent == null || Jotunn.Managers.GUIManager.Instance == null) return false;

            _panel = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 780f, 640f, true);
            if (_panel == null) return false;
            _panel.name = "inn_market_stall_panel";

            var root = _panel.GetComponent<RectTransform>();
            var body = InnangardGui.Stack(root, 8f, expand: false, align: TextAnchor.UpperLeft);
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            body.offsetMin = new Vector2(18f, 18f);
            body.offsetMax = new Vector2(-18f, -18f);

            /// The tab fills whatever the body leaves over.
            var content = InnangardGui.Stack(body, 0f, expand: false, align: TextAnchor.UpperLeft);
            // The content takes all spare height but never shrinks below 200.
            var elem = content.gameObject.AddComponent<LayoutElement>();
            elem.flexibleWidth = 1f;
            elem.flexibleHeight = 1f;
            elem.minHeight = 200f;

            _tab = new MarketTab();
            _tab.Build(content);

            // The footer keeps a fixed 36 height, so the tab above absorbs any resizing.
            var footer = InnangardGui.Rows(body, 8f, TextAnchor.MiddleRight, expand: false);
            footer.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            var footerElem = footer.gameObject.AddComponent<LayoutElement>();
            footerElem.preferredHeight = 36f;
            footerElem.minHeight = 36f;
            footerElem.flexibleHeight = 0f;
            // The Close button takes the same path as walking away or pressing Escape.
            InnangardGui.Press(footer, Localization.instance.Localize("$inn_field_close"), 130f, 32f, Close);

            return true;
        }
    }
}
