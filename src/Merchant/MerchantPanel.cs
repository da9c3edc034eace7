/*
 * Builds and runs a trading window for a visiting merchant, made lazily as one component on the
 * plugin's game object and drawn on Jotunn's front custom GUI canvas. Open reaches Show, which
 * checks that the player may trade, builds the panel once, blocks game input and refreshes. Update
 * closes the window when the player walks away, presses Escape or the stone's network object is
 * lost, and otherwise calls Refresh every 0.4 seconds. Refresh rebuilds the cards only when a
 * signature string changes. Each card registers a Live entry whose stepper edits the static
 * Amounts table. Buy and sell presses call MerchantVisit and then Changed, which forces the next
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.Merchant;

/// <summary>The trading window shown while the player deals with a visiting merchant.</summary>
internal sealed class MerchantPanel : MonoBehaviour
{
    /// <summary>
    /// Panel size in layout units handed to CreateWoodpanel; the scale actually shown is set later
    /// in Show from FitScale.
    /// </summary>
    private const float PanelWidth = 1040f;
    private const float PanelHeight = 640f;
    /// <summary>
    /// Inset of the inner layout frame from every side of the wood panel.
    /// </summary>
    private const float Edge = 18f;
    /// <summary>
    /// Compared in Update with the distance from the player to the merchant, not to the stone.
    /// </summary>
    private const float MaxUseDistance = 8f;
    private const float IconSize = 46f;
    /// <summary>
    /// Fixed height of every sale and want card; the icon row, detail line and controls row must
    /// fit inside it.
    /// </summary>
    private const float CardHeight = 100f;

    /// <summary>Shared by every card so the hand looks the same.</summary>
    private static readonly Color CardTint = new Color(0f, 0f, 0f, 0.28f);

    /// <summary>A stepper and its controls, by key.</summary>
    private sealed class Live
    {
        /// <summary>
        /// Value and Price are filled by Stepper and Action by the card after Stepper returns, so
        /// Show checks each for null.
        /// </summary>
        public Text Value;
        public Text Price;
        public Button Action;
        /// <summary>
        /// Most is the stepper's upper bound. The three functions take the chosen amount and read
        /// numbers captured when the card was built, so they go stale until the next Rebuild.
        /// </summary>
        public int Most;
        public Func<int, string> Shown;
        public Func<int, int> PriceOf;
        public Func<int, bool> Usable;
    }

    /// <summary>
    /// Keyed by "s:" or "w:" plus the prefab name. It is cleared on each Rebuild, so Step and Show
    /// quietly ignore keys whose card no longer exists.
    /// </summary>
    private readonly Dictionary<string, Live> _live =
        new Dictionary<string, Live>(StringComparer.Ordinal);

    /// <summary>
    /// The single panel component; Open creates it and OnDestroy clears it.
    /// </summary>
    private static MerchantPanel _instance;

    private GameObject _panel;
    /// <summary>
    /// _stone doubles as the open flag: Update does nothing while it is null, and Close and Forget
    /// clear it.
    /// </summary>
    private Frithstone _stone;
    private MerchantNpc _npc;

    private Text _title;
    private Text _state;
    private Text _theirPurse;
    private Text _yourPurse;
    /// <summary>
    /// The list fields are scroll contents built once with the panel. The rows fields are inner
    /// stacks destroyed and recreated by every Rebuild.
    /// </summary>
    private RectTransform _saleList;
    private RectTransform _wantList;
    private RectTransform _saleRows;
    private RectTransform _wantRows;
    private static Sprite _coin;

    /// <summary>What is on the ledger now, so the cards alone are redrawn.</summary>
    private string _shown;

    /// <summary>How many of a card the hand has chosen, by card.</summary>
    private static readonly Dictionary<string, int> Amounts =
        new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Unscaled time of the next periodic Refresh; zero makes the next Update refresh at once.
    /// </summary>
    private float _nextRefresh;
    /// <summary>
    /// True while this panel holds GUIManager.BlockInput(true), so Block and Release call it once
    /// per change and never unbalance it.
    /// </summary>
    private bool _blocking;

    internal static void Open(Frithstone stone, MerchantNpc npc)
    {
        // If the plugin instance is missing, nothing opens and no message is shown.
        if (_instance == null)
        {
            GameObject host = InnangardPlugin.Instance != null
                ? InnangardPlugin.Instance.gameObject : null;
            if (host == null)
            {
                return;
            }
            _instance = host.AddComponent<MerchantPanel>();
        }
        _instance.Show(stone, npc);
    }

    /// <summary>The stall changed; look again next frame.</summary>
    internal static void Changed()
    {
        // Clearing _shown makes the next Refresh rebuild the cards even when the signature is
        // unchanged.
        if (_instance != null)
        {
            _instance._shown = null;
            _instance._nextRefresh = 0f;
        }
    }

    private void Awake()
    {
        // Removed again in OnDestroy, so a destroyed panel is never called when the canvas is
        // recreated.
        GUIManager.OnCustomGUIAvailable += Forget;
    }

    private void OnDestroy()
    {
        GUIManager.OnCustomGUIAvailable -= Forget;
        // Releases the input block so destroying the component while open does not leave the game
        // unable to take input.
        Release();
        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>The canvas this page lived on is gone; build it again.</summary>
    private void Forget()
    {
        // With _panel null, the next Show calls Build and makes a new panel on the new canvas.
        // With _stone null, Update stays idle until then.
        _panel = null;
        _stone = null;
        _npc = null;
        _saleRows = null;
        _wantRows = null;
        _shown = null;
        Release();
    }

    /// <summary>
    /// The permission check runs before Build, and a failed Build returns before _stone is set, so
    /// Update never runs against a missing panel.
    /// </summary>
    private void Show(Frithstone stone, MerchantNpc npc)
    {
        Player player = Player.m_localPlayer;
        if (stone == null || player == null)
        {
            return;
        }
        if (!MerchantVisit.MayTrade(stone, player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$inn_merchant_not_yours"));
            return;
        }
        if (!Build())
        {
            return;
        }
        _stone = stone;
        _npc = npc;
        // Forces the first Refresh to build the cards.
        _shown = null;
        _panel.SetActive(true);

        RectTransform card = _panel.GetComponent<RectTransform>();
        if (card != null)
        {
            // Scales the panel by FitScale using the skin scale, then keeps it inside the screen.
            card.localScale = Vector3.one * Innangard.UI.InnangardGui.FitScale(card, InnGuiSkin.Scale);
            Innangard.UI.InnangardGui.KeepOnScreen(card);
        }
        Block();
        Refresh();
    }

    private void Close()
    {
        // Hides the panel but keeps it, so the next Show reuses it without Build.
        _stone = null;
        _npc = null;
        if (_panel != null)
        {
            _panel.SetActive(false);
        }
        Release();
    }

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
        // A true null check that passes Unity's overloaded equality. A destroyed stone still gets
        // past here and is closed by the _stone == null test below instead of leaving the window
        // open.
        if (ReferenceEquals(_stone, null))
        {
            return;
        }
        Player player = Player.m_localPlayer;
        // Distance is measured to the merchant, not the stone. A lost stone or network object or
        // Escape also closes the window.
        if (player == null || _npc == null || _stone == null || !_stone.Net.IsValid()
            || Vector3.Distance(player.transform.position, _npc.transform.position) > MaxUseDistance
            || Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }
        // Called every frame while open; the _blocking guard makes the repeat cheap.
        Block();
        if (Time.unscaledTime >= _nextRefresh)
        {
            // Unscaled time, so the refresh keeps running when the game's time scale is zero.
            _nextRefresh = Time.unscaledTime + 0.4f;
            Refresh();
        }
    }

    private bool Build()
    {
        // The panel is built once; later calls only report success. Returning false when the
        // canvas or GUIManager is not ready makes Show abort.
        if (_panel != null)
        {
            return true;
        }
        Transform front = GUIManager.CustomGUIFront != null
            ? GUIManager.CustomGUIFront.transform : null;
        if (front == null || GUIManager.Instance == null)
        {
            return false;
        }
        _panel = GUIManager.Instance.CreateWoodpanel(
            front,
            new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f),
            Vector2.zero,
            PanelWidth,
            PanelHeight,
            true);
        if (_panel == null)
        {
            return false;
        }
        _panel.name = "inn_merchant_panel";

        // The frame is anchored to fill the panel, inset by Edge on each side.
        RectTransform frame = Innangard.UI.InnangardGui.Stack(_panel.GetComponent<RectTransform>());
        frame.anchorMin = Vector2.zero;
        frame.anchorMax = Vector2.one;
        frame.offsetMin = new Vector2(Edge, Edge);
        frame.offsetMax = new Vector2(-Edge, -Edge);

        RectTransform head = Innangard.UI.InnangardGui.Rows(frame, spacing: 12f);
        Size(head, height: 40f);
        _title = Innangard.UI.InnangardGui.Write(head, string.Empty, 22,
            GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
        Grow(_title);
        _theirPurse = Badge(head, "$inn_merchant_his_purse");
        _yourPurse = Badge(head, "$inn_merchant_your_purse");

        _state = Innangard.UI.InnangardGui.Note(frame, string.Empty);

        // The two halves take all spare height (at least 200) and split the width between the sale
        // and want columns.
        RectTransform halves = Innangard.UI.InnangardGui.Rows(frame, 14f, TextAnchor.UpperLeft, true);
        LayoutElement growing = halves.gameObject.AddComponent<LayoutElement>();
        growing.flexibleHeight = 1f;
        growing.flexibleWidth = 1f;
        growing.minHeight = 200f;
        _saleList = Side(halves, "$inn_merchant_for_sale");
        _wantList = Side(halves, "$inn_merchant_wanted");

        RectTransform foot = Innangard.UI.InnangardGui.Rows(frame, spacing: 8f,
            align: TextAnchor.MiddleRight);
        Size(foot, height: 36f);
        Grow(Innangard.UI.InnangardGui.Write(foot,
            Localization.instance.Localize("$inn_merchant_hint"), 13,
            Innangard.UI.InnangardGui.Muted, TextAnchor.MiddleLeft));
        Innangard.UI.InnangardGui.Press(foot,
            Localization.instance.Localize("$inn_field_close"), 130f, 32f, Close);

        return true;
    }

    /// <summary>One half: its title and a scrolling list of cards.</summary>
    private static RectTransform Side(RectTransform body, string titleKey)
    {
        RectTransform column = Innangard.UI.InnangardGui.Stack(body, spacing: 6f);
        LayoutElement element = column.gameObject.AddComponent<LayoutElement>();
        element.flexibleWidth = 1f;
        element.flexibleHeight = 1f;
        element.minWidth = 0f;
        // Zero preferred width with flexible width 1 makes the two columns share width by
        // flexibility, not by the width of their content.
        element.preferredWidth = 0f;
        Innangard.UI.InnangardGui.Title(column, Localization.instance.Localize(titleKey));

        RectTransform slot = Innangard.UI.InnangardGui.Stack(column, spacing: 0f);
        LayoutElement slotElement = slot.gameObject.AddComponent<LayoutElement>();
        slotElement.flexibleWidth = 1f;
        slotElement.flexibleHeight = 1f;
        slotElement.minHeight = 120f;
        // Cards go into the scroller's content; Rebuild adds a fresh row stack under it each time.
        return Innangard.UI.InnangardGui.Scroller(slot, 6f);
    }

    private static Text Badge(RectTransform parent, string labelKey)
    {
        RectTransform badge = Innangard.UI.InnangardGui.Rows(parent, spacing: 4f,
            align: TextAnchor.MiddleRight);
        Size(Innangard.UI.InnangardGui.Write(badge, Localization.instance.Localize(labelKey), 14,
            Innangard.UI.InnangardGui.Muted, TextAnchor.MiddleRight), height: 32f);
        Icon(badge, CoinIcon(), 24f);
        // Starts at "0"; Refresh rewrites it on every call.
        Text value = Innangard.UI.InnangardGui.Write(badge, "0", 18,
            GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
        Size(value, width: 64f, height: 32f);
        return value;
    }

    private void Refresh()
    {
        if (_stone == null || _panel == null)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        // Reads a fresh snapshot from the stone's ZDO on every call.
        MerchantVisit.Snapshot visit = MerchantVisit.Read(_stone.Net.GetZDO());
        _title.text = MerchantBody.Title((int)visit.Kind);
        // Coins are counted in the local inventory by the coin's item name; with no player the
        // count is 0.
        int coins = player != null
            ? player.GetInventory().CountItems(MerchantVisit.CoinName, -1) : 0;

        _theirPurse.text = visit.Purse.ToString();
        _yourPurse.text = coins.ToString();
        _state.text = MerchantVisit.Describe(visit);

        // Any visit state other than StateHere closes the window. The header is filled in first.
        if (visit.State != MerchantVisit.StateHere)
        {
            Close();
            return;
        }
        // Cards are rebuilt only when the numbers they show change, so a player holding a stepper
        // is not interrupted every 0.4 seconds.
        string signature = Signature(visit, player, coins);
        if (signature == _shown)
        {
            return;
        }
        _shown = signature;
        Rebuild(visit, player, coins);
    }

    /// <summary>Everything that changes a card's numbers or its limit.</summary>
    private string Signature(MerchantVisit.Snapshot visit, Player player, int coins)
    {
        // For purse 120, coins 35, one stock line and one want line, the key reads "120|35|"
        // followed by prefab and units with a comma, then prefab, sold, "/", carried, "/", spare
        // and a comma. Carried and spare are included because picking up items or a change in the
        // settlement's stock alters a want card's limit.
        StringBuilder key = new StringBuilder();
        key.Append(visit.Purse).Append('|').Append(coins).Append('|');
        foreach (MerchantVisit.StockLine offer in visit.Stock)
        {
            key.Append(offer.Prefab).Append(offer.Units).Append(',');
        }
        foreach (MerchantVisit.WantLine ask in visit.Wants)
        {
            ItemDrop.ItemData.SharedData shared = MerchantGoods.Shared(ask.Prefab);
            int carried = player != null && shared != null
                ? player.GetInventory().CountItems(shared.m_name, -1) : 0;
            int spare = shared != null ? MerchantVisit.SettlementSpareCount(_stone, shared.m_name) : 0;
            key.Append(ask.Prefab).Append(ask.Sold).Append('/')
                .Append(carried).Append('/').Append(spare).Append(',');
        }
        return key.ToString();
    }

    private static int Amount(string key)
    {
        // An untouched card starts at 1.
        return Amounts.TryGetValue(key, out int value) ? value : 1;
    }

    private void Rebuild(MerchantVisit.Snapshot visit, Player player, int coins)
    {
        if (_saleRows != null)
        {
            // The old row stacks go away together with their cards and stepper controls, and _live
            // is emptied to match.
            Destroy(_saleRows.gameObject);
        }
        if (_wantRows != null)
        {
            Destroy(_wantRows.gameObject);
        }
        _live.Clear();

        _saleRows = Innangard.UI.InnangardGui.Stack(_saleList, 6f, true);
        _wantRows = Innangard.UI.InnangardGui.Stack(_wantList, 6f, true);

        bool anySale = false;
        foreach (MerchantVisit.StockLine offer in visit.Stock)
        {
            // Stock lines with no units left get no card; if none remain, the sale side shows the
            // sold-out note.
            if (offer.Units > 0)
            {
                anySale = true;
                SaleCard(_saleRows, offer, coins);
            }
        }
        if (!anySale)
        {
            Innangard.UI.InnangardGui.Note(_saleRows,
                Localization.instance.Localize("$inn_merchant_sold_out"));
        }

        // Every want line gets a card, including ones already filled, which show only their done
        // text.
        foreach (MerchantVisit.WantLine ask in visit.Wants)
        {
            WantCard(_wantRows, visit, ask, player);
        }
    }

    /// <summary>One card for a line the merchant sells.</summary>
    private void SaleCard(RectTransform list, MerchantVisit.StockLine stock, int coins)
    {
        ItemDrop.ItemData.SharedData shared = MerchantGoods.Shared(stock.Prefab);
        if (shared == null)
        {
            return;
        }
        string key = "s:" + stock.Prefab;
        // The stepper counts lots, and the last one may be partial. For 25 units in lots of 10,
        // most is ceil(2.5) = 3.
        int most = Mathf.Max(1, Mathf.CeilToInt(stock.Units / (float)stock.Lot));
        int amount = Mathf.Clamp(Amount(key), 1, most);
        // Writes the clamped value back so Step and the Buy press read the same number the card
        // shows.
        Amounts[key] = amount;

        RectTransform card = Card(list, shared,
            Localization.instance.Localize("$inn_merchant_sale_detail")
                .Replace("{0}", stock.Lot.ToString())
                .Replace("{1}", stock.Price.ToString())
                .Replace("{2}", stock.Units.ToString()));

        MerchantVisit.StockLine chosen = stock;
        // Price caps units at what is left. For n = 3, lot 10, 25 units at 2 coins, min(25, 30) *
        // 2 = 50. Usable compares that with the coins counted at rebuild time.
        Live live = new Live
        {
            Most = most,
            Shown = n => n + " × " + chosen.Lot,
            PriceOf = n => Math.Min(chosen.Units, n * chosen.Lot) * chosen.Price,
            Usable = n => Math.Min(chosen.Units, n * chosen.Lot) * chosen.Price <= coins,
        };
        Stepper(card, key, live);
        live.Action = Innangard.UI.InnangardGui.Press(card,
            Localization.instance.Localize("$inn_merchant_buy"), 96f, 28f,
            () => Say(MerchantVisit.Buy(_stone, chosen, Amount("s:" + chosen.Prefab))));
        _live[key] = live;
        Show(key);
    }

    private void WantCard(RectTransform list, MerchantVisit.Snapshot visit,
        MerchantVisit.WantLine ask, Player player)
    {
        ItemDrop.ItemData.SharedData shared = MerchantGoods.Shared(ask.Prefab);
        if (shared == null)
        {
            return;
        }
        int carried = player != null
            ? player.GetInventory().CountItems(shared.m_name, -1) : 0;
        int spare = MerchantVisit.SettlementSpareCount(_stone, shared.m_name);
        // For cap 20 and 12 sold, 8 more are wanted. At zero or below, the card shows the done
        // text and gets no stepper or button.
        int remaining = ask.Cap - ask.Sold;
        string key = "w:" + ask.Prefab;

        string detail = remaining <= 0
            ? Localization.instance.Localize("$inn_merchant_want_done").Replace("{0}", ask.Cap.ToString())
            : Localization.instance.Localize("$inn_merchant_want_detail")
                .Replace("{0}", MerchantVisit.PayNow(visit, ask).ToString())
                .Replace("{1}", ask.Sold.ToString())
                .Replace("{2}", ask.Cap.ToString())
                .Replace("{3}", carried.ToString())
                .Replace("{4}", spare.ToString());

        RectTransform card = Card(list, shared, detail);
        if (remaining <= 0)
        {
            return;
        }
        int available = carried + spare;
        // The limit is the lesser of what is still wanted and what the player carries plus
        // settlement spare. For 8 remaining, 3 carried and 10 spare, most is 8. With nothing
        // available, most is still 1, but Usable is false.
        int most = Math.Max(1, Math.Min(remaining, available));
        Amounts[key] = Mathf.Clamp(Amount(key), 1, most);

        MerchantVisit.WantLine chosen = ask;
        Live live = new Live
        {
            Most = most,
            Shown = n => n.ToString(),
            PriceOf = n => MerchantVisit.PayFor(visit, chosen, n),
            Usable = n => available > 0,
        };
        Stepper(card, key, live);
        live.Action = Innangard.UI.InnangardGui.Press(card,
            Localization.instance.Localize("$inn_merchant_sell"), 96f, 28f,
            () => Say(MerchantVisit.SellAny(_stone, chosen, Amount("w:" + chosen.Prefab))));
        _live[key] = live;
        Show(key);
    }

    private static RectTransform Card(RectTransform list, ItemDrop.ItemData.SharedData shared, string detail)
    {
        // Background tint, padding, then an icon row with name and detail, and finally a controls
        // row that the caller fills.
        RectTransform card = Innangard.UI.InnangardGui.Stack(list, 4f);
        Size(card, height: CardHeight);
        card.gameObject.AddComponent<Image>().color = CardTint;
        card.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(8, 8, 6, 6);

        RectTransform row = Innangard.UI.InnangardGui.Rows(card, spacing: 10f);
        Size(row, height: IconSize);
        // Items without icons get an empty, disabled icon that still holds its place.
        Sprite sprite = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        Icon(row, sprite, IconSize);

        RectTransform text = Innangard.UI.InnangardGui.Stack(row, spacing: 2f);
        LayoutElement flex = text.gameObject.AddComponent<LayoutElement>();
        flex.flexibleWidth = 1f;
        flex.minWidth = 0f;
        Size(Innangard.UI.InnangardGui.Write(text, Localization.instance.Localize(shared.m_name),
            18, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft), height: 24f);
        Text detailText = Innangard.UI.InnangardGui.Write(text, detail, 13,
            Innangard.UI.InnangardGui.Muted, TextAnchor.UpperLeft);
        // Best fit shrinks long detail text from 13 down to 11 so it fits the fixed 20-unit line.
        detailText.resizeTextForBestFit = true;
        detailText.resizeTextMinSize = 11;
        detailText.resizeTextMaxSize = 13;
        Size(detailText, height: 20f);

        RectTransform controls = Innangard.UI.InnangardGui.Rows(card, spacing: 5f,
            align: TextAnchor.MiddleRight);
        Size(controls, height: 30f);
        // Stepper appends to this row first, then the caller adds the action button after the
        // price.
        return controls;
    }

    private void Stepper(RectTransform controls, string key, Live live)
    {
        // The minus and plus buttons have no click callback; RepeatPress fires on pointer down and
        // keeps repeating while the button is held.
        Innangard.UI.InnangardGui.Press(controls, "-", 30f, 28f, null)
            .gameObject.AddComponent<RepeatPress>().Step = () => Step(key, -1);
        live.Value = Innangard.UI.InnangardGui.Write(controls, string.Empty, 16,
            GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
        Size(live.Value, width: 62f, height: 28f);
        Innangard.UI.InnangardGui.Press(controls, "+", 30f, 28f, null)
            .gameObject.AddComponent<RepeatPress>().Step = () => Step(key, 1);
        // Max adds int.MaxValue / 2, and Step clamps the result to Most.
        Innangard.UI.InnangardGui.Press(controls,
            Localization.instance.Localize("$inn_merchant_max"), 56f, 28f,
            () => Step(key, int.MaxValue / 2));
        Icon(controls, CoinIcon(), 22f);
        live.Price = Innangard.UI.InnangardGui.Write(controls, string.Empty, 16,
            GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
        Size(live.Price, width: 56f, height: 28f);
    }

    private void Step(string key, int by)
    {
        if (!_live.TryGetValue(key, out Live live))
        {
            return;
        }
        // Shift makes a single step worth 10; the large Max step is not multiplied.
        if (Math.Abs(by) == 1 && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
        {
            by *= 10;
        }
        // Adding in long keeps the Max step from overflowing. For amount 3, Most 8 and shift with
        // plus, 13 clamps to 8.
        long wanted = (long)Amount(key) + by;
        Amounts[key] = (int)Math.Max(1L, Math.Min(Math.Max(1, live.Most), wanted));
        Show(key);
    }

    private void Show(string key)
    {
        if (!_live.TryGetValue(key, out Live live))
        {
            return;
        }
        int amount = Amount(key);
        if (live.Value != null)
        {
            live.Value.text = live.Shown(amount);
        }
        // One Usable result sets both the price colour (warning when false) and whether the action
        // button can be pressed.
        bool usable = live.Usable(amount);
        if (live.Price != null)
        {
            live.Price.text = live.PriceOf(amount).ToString();
            live.Price.color = usable ? GUIManager.Instance.ValheimBeige : Innangard.UI.InnangardGui.Warning;
        }
        if (live.Action != null)
        {
            Innangard.UI.InnangardGui.Usable(live.Action, usable);
        }
    }

    /// <summary>The coin icon, for the purses and the price beside a stepper.</summary>
    private static Sprite CoinIcon()
    {
        // Cached after the first hit; while ObjectDB is missing or has no coin icon, the lookup is
        // tried again on each call, and callers get null.
        if (_coin == null && ObjectDB.instance != null)
        {
            ItemDrop.ItemData.SharedData shared = MerchantGoods.Shared(MerchantVisit.CoinPrefab);
            _coin = (shared?.m_icons != null && shared.m_icons.Length > 0)
                ? shared.m_icons[0] : null;
        }
        return _coin;
    }

    private static Image Icon(RectTransform parent, Sprite sprite, float size)
    {
        GameObject holder = new GameObject("inn_icon", typeof(RectTransform));
        holder.transform.SetParent(parent, false);
        Image image = holder.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        // A null sprite disables the image but keeps its fixed layout size, so rows stay aligned.
        image.enabled = sprite != null;
        LayoutElement element = holder.AddComponent<LayoutElement>();
        element.preferredWidth = size;
        element.minWidth = size;
        element.preferredHeight = size;
        element.minHeight = size;
        element.flexibleWidth = 0f;
        element.flexibleHeight = 0f;
        return image;
    }

    /// <summary>
    /// A negative size leaves that axis unchanged; a set axis gets equal preferred and minimum size
    /// and no flexibility.
    /// </summary>
    private static void Size(Component thing, float width = -1f, float height = -1f)
    {
        LayoutElement element = thing.gameObject.GetComponent<LayoutElement>()
                                ?? thing.gameObject.AddComponent<LayoutElement>();
        if (width >= 0f)
        {
            element.preferredWidth = width;
            element.minWidth = width;
            element.flexibleWidth = 0f;
        }
        if (height >= 0f)
        {
            element.preferredHeight = height;
            element.minHeight = height;
            element.flexibleHeight = 0f;
        }
    }

    /// <summary>
    /// Zero minimum width lets the element shrink below its text when space is short.
    /// </summary>
    private static void Grow(Component thing)
    {
        LayoutElement element = thing.gameObject.GetComponent<LayoutElement>()
                                ?? thing.gameObject.AddComponent<LayoutElement>();
        element.flexibleWidth = 1f;
        element.minWidth = 0f;
    }

    /// <summary>The village's word back to the hand that asked.</summary>
    private static void Say(string message)
    {
        if (!string.IsNullOrEmpty(message))
        {
            // The message is treated as a localization key.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize(message));
        }
        // Called even when the message is empty, so every buy or sell press rebuilds the cards on
        // the next frame.
        Changed();
    }

}

/// <summary>
/// Turns one press and hold into many. The first at once, then a pause,
/// then quicker, then quicker still, the longer the button is held.
/// </summary>
internal sealed class RepeatPress : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler,
    UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.IPointerExitHandler
{
    /// <summary>
    /// Invoked once per repeat; the panel points it at its Step for one key.
    /// </summary>
    internal System.Action Step;

    private bool _held;
    private float _heldSince;
    private float _next;

    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData data)
    {
        // Only the left button starts a repeat; the first step fires at once and the next after
        // 0.35 seconds.
        if (data.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
        {
            return;
        }
        _held = true;
        _heldSince = Time.unscaledTime;
        _next = _heldSince + 0.35f;
        Step?.Invoke();
    }

    public void OnPointerUp(UnityEngine.EventSystems.PointerEventData data)
    {
        _held = false;
    }

    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData data)
    {
        // Leaving the button, releasing it or disabling the object all stop repeating.
        _held = false;
    }

    private void OnDisable()
    {
        _held = false;
    }

    private void Update()
    {
        if (!_held || Time.unscaledTime < _next)
        {
            return;
        }
        float held = Time.unscaledTime - _heldSince;
        // The interval shrinks with hold time: 0.1 seconds up to 1 second, 0.05 up to 2, then
        // 0.02. Held 1.5 seconds, the next step comes 0.05 later. At most one step fires per
        // frame.
        _next = Time.unscaledTime + (held > 2f ? 0.02f : held > 1f ? 0.05f : 0.1f);
        Step?.Invoke();
    }
}
