/*
 * Runs a per-client settings window for one farm field. The world's Interact calls Toggle, which
 * adds a single panel component to the plugin's object on first use and then opens or closes it
 * for the given marker. Open checks settlement or clan permission and builds the wooden panel
 * once. After that, Update closes the panel when the player walks away, the marker goes invalid or
 * Escape is pressed, and otherwise redraws it every quarter second. The reach and crop buttons
 * never change the marker directly: they send requests through it, and a later refresh shows
 * whatever the owner stored.
 */
using System;
using System.Collections.Generic;
using Innangard.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard;

internal sealed class FarmFieldPanel : MonoBehaviour
{
    /// <summary>
    /// Step is the number of metres each minus or plus press asks the reach to change by.
    /// </summary>
    private const float PanelWidth = 460f, PanelHeight = 430f, Edge = 16f, TitleHeight = 34f, Step = 1f;
    // The panel is only for someone standing at the stone: no remote reconfiguring.
    private const float MaxUseDistance = 6f;
    /// <summary>
    /// Seconds of unscaled time between redraws, so a slowed or paused time scale does not stall
    /// the panel.
    /// </summary>
    private const float BetweenRefreshes = 0.25f;

    /// <summary>
    /// The one panel component for every marker; it is created on the plugin's object by the first
    /// Toggle and cleared in OnDestroy.
    /// </summary>
    private static FarmFieldPanel _instance;
    private GameObject _panel;
    private FarmMarker _field;
    private Text _title, _reach, _state;
    private RectTransform _cropList;
    /// <summary>
    /// Labels of the crop buttons currently built, joined with a bar; FillCrops compares against it
    /// and rebuilds only on a change, and null forces a rebuild.
    /// </summary>
    private string _cropsShown;
    private float _nextRefresh;
    /// <summary>
    /// True while this panel holds GUIManager's input block, so BlockInput is called only when the
    /// state actually flips.
    /// </summary>
    private bool _blocking;

    private const int CropsAcross = 3;
    private const float CropWidth = 130f;
    /// <summary>
    /// Each crop button paired with the seedling prefab name it selects; Refresh uses the name to
    /// highlight the current crop.
    /// </summary>
    private readonly List<KeyValuePair<Button, string>> _crops = new List<KeyValuePair<Button, string>>();

    /// <summary>The world is what offers the panel (Interact), so the world is
    /// what opens it; asking again for the same field closes it.</summary>
    internal static void Toggle(FarmMarker field)
    {
        if (_instance == null)
        {
            // Without the plugin instance there is no object to host the panel, so nothing opens.
            GameObject host = InnangardPlugin.Instance != null ? InnangardPlugin.Instance.gameObject : null;
            if (host == null) return;
            _instance = host.AddComponent<FarmFieldPanel>();
        }

        // Asking for the field already shown closes the panel, and asking for another field
        // switches to it.
        if (_instance._field == field) _instance.Close();
        else _instance.Open(field);
    }

    internal static bool Watching(FarmMarker field)
    {
        // Also requires a built panel; FarmMarker uses this to keep its boundary ring visible
        // while the panel is open.
        return _instance != null && _instance._field == field && _instance._panel != null;
    }

    private void Awake()
    {
        // Each time the custom GUI becomes available, Forget drops references to the old panel so
        // the next Open builds a new one.
        GUIManager.OnCustomGUIAvailable += Forget;
    }

    private void OnDestroy()
    {
        GUIManager.OnCustomGUIAvailable -= Forget;
        Release();
        if (_instance == this) _instance = null;
    }

    private void Forget()
    {
        // A null _panel makes Build start over, and a null _cropsShown makes the next FillCrops
        // recreate the buttons.
        _panel = null;
        _field = null;
        _cropList = null;
        _cropsShown = null;
        _crops.Clear();
        Release();
    }

    private void Open(FarmMarker field)
    {
        Player player = Player.m_localPlayer;
        // Because && binds tighter than ||, the player passes if either the settlement check or
        // the ManageSettlements clan check allows them; on failure any current panel is left as it
        // was.
        if (field == null || !field.IsValid || player == null
            || !SettlementPermission.Allows(field.OwnerId, player.GetPlayerID(), field.Position)
               && !SettlementPermission.AllowsClanAction(field.OwnerId, player.GetPlayerID(), field.Position,
                       ClanRoster.Permission.ManageSettlements))
        {
            return;
        }

        // If the GUI layer is not ready, _field stays unchanged and input is not blocked.
        if (!Build()) return;
        _field = field;
        _panel.SetActive(true);
        Block();
        // Refreshing immediately means the first frame shows current values rather than empty
        // text.
        Refresh();
    }

    private void Close()
    {
        _field = null;
        if (_panel != null) _panel.SetActive(false);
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
        if (_field == null) return;
        Player player = Player.m_localPlayer;
        // This is the full 3D distance to the stone, unlike the ground-plane distance FarmMarker
        // uses for its ring.
        if (player == null || !_field.IsValid
            || !_field.gameObject.activeInHierarchy
            || Vector3.Distance(player.transform.position, _field.Position) > MaxUseDistance
            || Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }

        // Called every frame, but the flag makes it do nothing while the block is already held.
        Block();
        if (Time.unscaledTime >= _nextRefresh)
        {
            _nextRefresh = Time.unscaledTime + BetweenRefreshes;
            Refresh();
        }
    }

    private bool Build()
    {
        // The panel is built once and reused; only Forget clears it.
        if (_panel != null) return true;

        Transform parent = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
        if (parent == null || GUIManager.Instance == null) return false;

        _panel = GUIManager.Instance.CreateWoodpanel(
            parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, PanelHeight);
        if (_panel == null) return false;
        _panel.name = "inn_field_panel";
        _crops.Clear();

        // The body fills the panel minus Edge on each side, so 460 by 430 leaves 428 by 398 for
        // content.
        RectTransform body = InnangardGui.Stack(_panel.GetComponent<RectTransform>(), 8f);
        body.anchorMin = Vector2.zero;
        body.anchorMax = Vector2.one;
        body.offsetMin = new Vector2(Edge, Edge);
        body.offsetMax = new Vector2(-Edge, -Edge);

        _title = InnangardGui.Write(body, string.Empty, 20, GUIManager.Instance.ValheimOrange);
        LayoutElement heading = _title.gameObject.AddComponent<LayoutElement>();
        heading.preferredHeight = TitleHeight;
        heading.minHeight = TitleHeight;

        RowWidget reachRow = InnangardGui.Row(body, "$inn_field_reach", TitleHeight);
        reachRow.Button("-", TitleHeight, () => Nudge(-Step));
        _reach = reachRow.Value(90f);
        reachRow.Button("+", TitleHeight, () => Nudge(+Step));
        InnangardGui.Note(body, Localization.instance.Localize("$inn_field_reach_desc"));

        InnangardGui.Title(body, Localization.instance.Localize("$inn_field_crop"));
        RectTransform cropArea = InnangardGui.Stack(body, 0f);
        // The crop area takes the leftover height, never less than 80.
        LayoutElement cropSpace = cropArea.gameObject.AddComponent<LayoutElement>();
        cropSpace.flexibleWidth = 1f;
        cropSpace.flexibleHeight = 1f;
        cropSpace.minWidth = 0f;
        cropSpace.minHeight = 80f;
        cropSpace.preferredWidth = 0f;
        _cropList = InnangardGui.Scroller(cropArea, 4f);

        _state = InnangardGui.Note(body, string.Empty);
        InnangardGui.Row(body, string.Empty, 32f)
            .Button("$inn_field_close", 120f, Close);
        return true;
    }

    private void FillCrops(Player player)
    {
        List<string> choices = new List<string>();
        List<string> shown = new List<string>();
        foreach (CropKind crop in _field.AvailableSelections(player))
        {
            choices.Add(crop.SeedlingPrefabName);
            shown.Add(crop.Label);
        }

        // For example, the labels Carrot and Turnip give "Carrot|Turnip". If the next refresh
        // produces the same string it returns early; a new, missing or reordered crop triggers a
        // rebuild.
        string signature = string.Join("|", shown);
        if (signature == _cropsShown) return;
        _cropsShown = signature;

        foreach (var entry in _crops)
        {
            if (entry.Key != null) UnityEngine.Object.Destroy(entry.Key.gameObject);
        }
        _crops.Clear();
        // The grid is laid out three buttons across, each 130 wide and 30 tall.
        RectTransform row = InnangardGui.Grid(_cropList, CropsAcross, CropWidth, 30f);
        for (int i = 0; i < choices.Count; i++)
        {
            // The copy gives each button's lambda its own seedling name instead of a shared loop
            // variable.
            string seedling = choices[i];
            Button button = InnangardGui.Press(row, shown[i], CropWidth, 30f, () => Choose(seedling));
            _crops.Add(new KeyValuePair<Button, string>(button, seedling));
        }
    }

    private void Nudge(float metres)
    {
        // The presence runs the limits; this only asks for the next step.
        if (_field != null && _field.IsValid)
        {
            // At radius 100, pressing plus clamps 101 to 100. The owner clamps the value again
            // when it applies it.
            _field.RequestReach(Mathf.Clamp(_field.Radius + metres,
                FarmMarker.LeastReach, FarmMarker.MostReach));
        }
    }

    private void Choose(string seedling)
    {
        Player player = Player.m_localPlayer;
        if (_field != null && _field.IsValid && player != null)
        {
            // The change reaches the panel only after the owner writes it and a later refresh
            // reads it.
            _field.RequestCrop(player.GetPlayerID(), seedling);
        }
    }

    private void Refresh()
    {
        if (_field == null || !_field.IsValid) return;
        Player player = Player.m_localPlayer;

        _title.text = Localization.instance.Localize("$inn_piece_farm_marker");
        _reach.text = Mathf.RoundToInt(_field.Radius) + " m";
        if (player != null) FillCrops(player);

        CropKind chosen = _field.Crop;
        foreach (var entry in _crops)
        {
            // Buttons are matched to the chosen crop by seedling prefab name.
            InnangardGui.Chosen(entry.Key, chosen != null && chosen.SeedlingPrefabName == entry.Value);
        }

        // With no sowable crop, a message replaces the counts.
        _state.text = _crops.Count == 0 ? Localization.instance.Localize("$inn_field_nothing_to_sow") : Describe();
    }

    private string Describe()
    {
        int growing = 0, ripe = 0;
        // Counts are by horizontal distance within the radius, and they include every plant and
        // pickable in range, of any kind.
        foreach (Plant plant in SceneObjectCache.Get<Plant>(1f))
        {
            if (plant != null && Utils.DistanceXZ(plant.transform.position, _field.Position) <= _field.Radius) growing++;
        }

        foreach (Pickable pickable in SceneObjectCache.Get<Pickable>(1f))
        {
            if (pickable != null && pickable.CanBePicked()
                && Utils.DistanceXZ(pickable.transform.position, _field.Position) <= _field.Radius) ripe++;
        }

        string text = string.Format(Localization.instance.Localize("$inn_field_state"), growing, ripe);
        CropKind selected = _field.Crop;
        // The rotation line appears only when the selected crop has a cycle partner.
        if (selected != null && CropCatalog.CyclePartner(selected) != null)
        {
            text += "\n" + string.Format(Localization.instance.Localize("$inn_field_rotation"), selected.Label);
        }
        return text;
    }
}
