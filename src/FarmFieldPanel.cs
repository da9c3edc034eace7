/*
 * Shows one shared panel where the local player sets a farm field's reach and picks its crop.
 * Toggle adds the component to the plugin's object on first use, then opens it for a field or
 * closes it when the same field is passed again. Open checks settlement or clan permission, builds
 * the UI once, scales it to fit and blocks game input. While a field is shown, Update closes the
 * panel on distance, Escape or a lost field, and otherwise calls Refresh every quarter second.
 * Refresh rebuilds the crop buttons only when the offered labels change. When GUIManager recreates
 * the custom GUI, Forget drops the UI references so the next Open builds a fresh panel.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace Innangard;

internal sealed class FarmFieldPanel : MonoBehaviour
{
    private const float PanelWidth = 460f;
    private const float PanelHeight = 430f;
    private const float Edge = 16f;
    private const float TitleHeight = 34f;
    private const float MaxUseDistance = 6f;
    private const float BetweenRefreshes = 0.25f;
    private const int CropsAcross = 3;
    private const float CropWidth = 130f;

    /// <summary>
    /// The one panel component; Toggle creates it and OnDestroy clears it only if it still points
    /// at this instance.
    /// </summary>
    private static FarmFieldPanel? _instance;

    private GameObject? _panel;
    /// <summary>
    /// The field now shown; null means closed, and Update and Refresh then do nothing.
    /// </summary>
    private FarmMarker? _field;

    private Text _title = null!;
    private Text _reach = null!;
    private Text _state = null!;
    /// <summary>
    /// Each crop button paired with the seedling prefab name it selects; Refresh matches that name
    /// against the field's crop to mark the chosen button.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Button, string>> _crops = new();
    private RectTransform? _cropList;
    private RectTransform? _cropGrid;
    /// <summary>
    /// The offered labels of the last built list joined by "|", so labels A and B give "A|B"; an
    /// equal string on refresh skips the rebuild.
    /// </summary>
    private string? _cropsShown;
    private float _nextRefresh;
    /// <summary>
    /// True while this panel holds a GUIManager.BlockInput(true), so Block and Release each call
    /// GUIManager only once per switch.
    /// </summary>
    private bool _blocking;

    internal static void Toggle(FarmMarker field)
    {
        // If the plugin instance is missing there is no host object, and the call does nothing.
        if (_instance == null)
        {
            GameObject? host = InnangardPlugin.Instance != null
                ? InnangardPlugin.Instance.gameObject : null;
            if (host == null)
            {
                return;
            }

            _instance = host.AddComponent<FarmFieldPanel>();
        }

        // The same field again closes the panel; a different field goes straight to Open, which
        // replaces the shown field only if its checks pass.
        if (ReferenceEquals(_instance._field, field))
        {
            _instance.Close();
            return;
        }

        _instance.Open(field);
    }

    internal static bool Watching(FarmMarker field)
    {
        // Close keeps _panel but clears _field, so a closed panel reports false here.
        return _instance != null
            && ReferenceEquals(_instance._field, field)
            && _instance._panel != null;
    }

    private void Awake()
    {
        // The new custom GUI replaces the old panel objects, so the references this component
        // holds must be dropped.
        GUIManager.OnCustomGUIAvailable += this.Forget;
    }

    private void OnDestroy()
    {
        GUIManager.OnCustomGUIAvailable -= this.Forget;
        this.Release();
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }
    }

    private void Forget()
    {
        // Clearing _panel makes Build create a whole new panel on the next Open.
        this._panel = null;
        this._field = null;
        this._cropList = null;
        this._cropGrid = null;
        this._cropsShown = null;
        this._crops.Clear();
        this.Release();
    }

    private void Open(FarmMarker field)
    {
        Player? player = Player.m_localPlayer;
        // Access needs either direct settlement permission or the clan ManageSettlements
        // permission, both judged at the field's position.
        if (field == null || !field.IsValid || player == null
            || (!SettlementPermission.Allows(field.OwnerId, player.GetPlayerID(), field.Position)
                && !SettlementPermission.AllowsClanAction(
                    field.OwnerId, player.GetPlayerID(), field.Position,
                    ClanRoster.Permission.ManageSettlements)))
        {
            // The refusal message appears only when permission failed, not when the player or
            // field is missing or invalid.
            if (player != null && field != null && field.IsValid)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$inn_field_not_yours"));
            }
            return;
        }

        // Build fails while the custom GUI front or GUIManager is not ready; the panel then stays
        // as it was.
        if (!this.Build())
        {
            return;
        }

        this._field = field;
        this._panel!.SetActive(true);
        RectTransform? root = this._panel.GetComponent<RectTransform>();
        if (root != null)
        {
            root.localScale = Vector3.one * Innangard.UI.InnangardGui.FitScale(
                root, InnGuiSkin.Scale);
            Innangard.UI.InnangardGui.KeepOnScreen(root);
        }
        // Input is blocked before the first Refresh so the panel owns the keyboard and mouse from
        // its first frame.
        this.Block();
        this.Refresh();
    }

    private void Close()
    {
        this._field = null;
        if (this._panel != null)
        {
            this._panel.SetActive(false);
        }
        this.Release();
    }

    private void Block()
    {
        if (!this._blocking)
        {
            this._blocking = true;
            GUIManager.BlockInput(true);
        }
    }

    private void Release()
    {
        if (this._blocking)
        {
            this._blocking = false;
            GUIManager.BlockInput(false);
        }
    }

    private void Update()
    {
        if (this._field == null)
        {
            return;
        }

        Player? player = Player.m_localPlayer;
        // The distance is measured in 3D from the player to the field position, so more than 6 m
        // away closes the panel.
        if (player == null || !this._field.IsValid
            || !this._field.gameObject.activeInHierarchy
            || Vector3.Distance(player.transform.position,
                this._field.Position) > MaxUseDistance
            || Input.GetKeyDown(KeyCode.Escape))
        {
            this.Close();
            return;
        }

        // Block is repeated every frame but costs nothing once the flag is set.
        this.Block();
        // Unscaled time keeps refreshing while game time is paused; after Open the stored time has
        // usually passed, so the first frame refreshes at once.
        if (Time.unscaledTime >= this._nextRefresh)
        {
            this._nextRefresh = Time.unscaledTime + BetweenRefreshes;
            this.Refresh();
        }
    }

    private bool Build()
    {
        // The panel is built once and reused across opens until Forget clears it.
        if (this._panel != null)
        {
            return true;
        }

        Transform? front = GUIManager.CustomGUIFront != null
            ? GUIManager.CustomGUIFront.transform : null;
        if (front == null || GUIManager.Instance == null)
        {
            return false;
        }

        this._panel = GUIManager.Instance.CreateWoodpanel(
            front,
            new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f),
            Vector2.zero,
            PanelWidth,
            PanelHeight,
            true);
        if (this._panel == null)
        {
            return false;
        }
        this._panel.name = "inn_field_panel";
        this._crops.Clear();

        // The body fills the wood panel inset by Edge on every side.
        RectTransform body = Innangard.UI.InnangardGui.Stack(
            this._panel.GetComponent<RectTransform>(), 8f, false, TextAnchor.UpperLeft, true);
        body.anchorMin = Vector2.zero;
        body.anchorMax = Vector2.one;
        body.offsetMin = new Vector2(Edge, Edge);
        body.offsetMax = new Vector2(-Edge, -Edge);

        this._title = Innangard.UI.InnangardGui.Write(
            body, string.Empty, 20, GUIManager.Instance.ValheimOrange,
            TextAnchor.MiddleLeft);
        LayoutElement titleHeight = this._title.gameObject.AddComponent<LayoutElement>();
        titleHeight.preferredHeight = TitleHeight;
        titleHeight.minHeight = TitleHeight;

        Innangard.UI.RowWidget reachRow = Innangard.UI.InnangardGui.Row(
            body, "$inn_field_reach", TitleHeight);
        reachRow.Button("-", TitleHeight, () => this.Nudge(-1));
        this._reach = reachRow.Value(
            90f, 16, TextAnchor.MiddleCenter);
        reachRow.Button("+", TitleHeight, () => this.Nudge(1));
        Innangard.UI.InnangardGui.Note(
            body, Localization.instance.Localize("$inn_field_reach_desc"));

        Innangard.UI.InnangardGui.Title(body, Localization.instance.Localize("$inn_field_crop"));
        RectTransform cropBody = Innangard.UI.InnangardGui.Stack(
            body, 0f, false, TextAnchor.UpperLeft, true);
        // The crop area takes the spare height, at least 80, and holds a scrolling list.
        LayoutElement cropHeight = cropBody.gameObject.AddComponent<LayoutElement>();
        cropHeight.flexibleWidth = 1f;
        cropHeight.flexibleHeight = 1f;
        cropHeight.minWidth = 0f;
        cropHeight.minHeight = 80f;
        cropHeight.preferredWidth = 0f;
        this._cropList = Innangard.UI.InnangardGui.Scroller(
            cropBody, 4f);

        this._state = Innangard.UI.InnangardGui.Note(body, string.Empty);

        Innangard.UI.InnangardGui.Row(body, string.Empty, 32f).Button(
            "$inn_field_close", 120f, this.Close);
        return true;
    }

    private void FillCrops(Player player)
    {
        // Only the labels make up the change key, so the buttons are rebuilt when the set or order
        // of labels changes.
        System.Collections.Generic.List<CropKind> offered = this._field!.AvailableSelections(player);
        System.Collections.Generic.List<string> offeredSeedlings = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> offeredLabels = new System.Collections.Generic.List<string>();
        foreach (CropKind kind in offered)
        {
            offeredSeedlings.Add(kind.SeedlingPrefabName);
            offeredLabels.Add(kind.Label);
        }

        string shown = string.Join("|", offeredLabels);
        if (shown == this._cropsShown)
        {
            return;
        }
        this._cropsShown = shown;

        foreach (System.Collections.Generic.KeyValuePair<Button, string> crop in this._crops)
        {
            if (crop.Key != null)
            {
                Object.Destroy(crop.Key.gameObject);
            }
        }
        this._crops.Clear();

        // The whole grid is replaced, and the new grid has three columns inside the scroller.
        if (this._cropGrid != null)
        {
            Object.Destroy(this._cropGrid.gameObject);
        }

        RectTransform grid = Innangard.UI.InnangardGui.Grid(
            this._cropList!, 3, CropWidth, 30f);
        this._cropGrid = grid;

        for (int i = 0; i < offeredSeedlings.Count; i++)
        {
            // A local copy gives each button's callback its own seedling instead of the loop
            // variable.
            string seedling = offeredSeedlings[i];
            Button? button = Innangard.UI.InnangardGui.Press(
                grid,
                offeredLabels[i],
                CropWidth,
                30f,
                () => this.Choose(seedling));
            this._crops.Add(new System.Collections.Generic.KeyValuePair<Button, string>(button!, seedling));
        }
    }

    /// <summary>
    /// One press moves to the next round value: 1 m steps below 10 m,
    /// 5 m steps below 50 m and 10 m steps above; the panel's floor is 3 m.
    /// </summary>
    private static float StepFor(float radius, int direction) =>
        (direction > 0 ? radius : radius - 0.01f) < 10f ? 1f
            : (direction > 0 ? radius : radius - 0.01f) < 50f ? 5f : 10f;

    /// <summary>
    /// Rounds to the next multiple of the step; from 10 m, "+" uses step 5 and floor(2.001)+1 = 3
    /// gives 15, while "-" uses step 1 and gives 9. From 12 m, "-" uses step 5 and ceil(2.399)-1 =
    /// 2 gives 10.
    /// </summary>
    private void Nudge(int direction)
    {
        if (this._field != null && this._field.IsValid)
        {
            float current = this._field.Radius;
            float step = StepFor(current, direction);
            // The 0.001 slack keeps an exact multiple that is stored slightly off, such as
            // 14.9999, from rounding to the wrong neighbour.
            float target = direction > 0
                ? (Mathf.Floor(current / step + 0.001f) + 1f) * step
                : (Mathf.Ceil(current / step - 0.001f) - 1f) * step;
            // The result is clamped to 3–100 m and only requested; the label shows whatever Radius
            // reports at the next refresh.
            this._field.RequestReach(Mathf.Clamp(target, 3f, 100f));
        }
    }

    private void Choose(string seedling)
    {
        Player? player = Player.m_localPlayer;
        if (this._field != null && this._field.IsValid && player != null)
        {
            // The request carries the local player's id along with the chosen seedling prefab
            // name.
            this._field.RequestCrop(player.GetPlayerID(), seedling);
        }
    }

    private void Refresh()
    {
        if (this._field == null || !this._field.IsValid)
        {
            return;
        }

        Player? player = Player.m_localPlayer;
        this._title.text = Localization.instance.Localize("$inn_piece_farm_marker");
        // The reach is shown rounded to whole metres.
        this._reach.text = Mathf.RoundToInt(this._field.Radius) + " m";
        if (player != null)
        {
            this.FillCrops(player);
        }

        CropKind? current = this._field.Crop;
        // A button is marked only when the field's current crop has the same seedling prefab name
        // as that button.
        foreach (System.Collections.Generic.KeyValuePair<Button, string> crop in this._crops)
        {
            Innangard.UI.InnangardGui.Chosen(crop.Key, current != null
                && current.SeedlingPrefabName == crop.Value);
        }

        // With no crop on offer the status reads nothing-to-sow; otherwise it shows the growing
        // and ripe counts.
        this._state.text = this._crops.Count == 0
            ? Localization.instance.Localize("$inn_field_nothing_to_sow")
            : this.Describe();
        // A non-empty reason from the field is appended on its own line below the status.
        string reason = player != null
            ? this._field.WhyNotOffered(player, 6)
            : string.Empty;
        if (reason.Length > 0)
        {
            this._state.text += "\n" + reason;
        }
    }

    private string Describe()
    {
        // Counts use horizontal distance only, so plants above or below the field still count when
        // within Radius across the ground.
        int growing = 0;
        int waiting = 0;
        foreach (Plant candidate in SceneObjectCache.Get<Plant>(1f))
        {
            if (candidate != null && Utils.DistanceXZ(
                candidate.transform.position, this._field!.Position)
                <= this._field.Radius)
            {
                growing++;
            }
        }
        foreach (Pickable pick in SceneObjectCache.Get<Pickable>(1f))
        {
            // Only pickables that can be picked now count as waiting.
            if (pick != null && pick.CanBePicked() && Utils.DistanceXZ(
                pick.transform.position, this._field!.Position) <= this._field.Radius)
            {
                waiting++;
            }
        }

        // The localized template receives the growing count as {0} and the waiting count as {1}.
        string state = string.Format(
            Localization.instance.Localize("$inn_field_state"), growing, waiting);
        CropKind? crop = this._field!.Crop;
        // The rotation line is added only when the catalog gives the current crop a cycle partner.
        if (crop != null && CropCatalog.CyclePartner(crop) != null)
        {
            state += "\n" + string.Format(
                Localization.instance.Localize("$inn_field_rotation"),
                crop.Label);
        }
        return state;
    }
}
