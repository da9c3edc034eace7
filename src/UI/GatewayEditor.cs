/*
 * Lets the player pick which doors count as the frithstone's ways in, on a top-down map of its
 * area. Opened seeds a draft list of door ids from the saved choice and resets the view. Map
 * clicks go to Touch, which toggles the nearest door in the draft. Refresh reloads the stone's
 * doors, drops ids that no longer stand and redraws. Nothing reaches the frithstone until Save
 * sends the draft or the automatic button asks the stone to choose its doors itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI;

// The way-in editor: the frithstone's area drawn as a map, every door it knows marked on it,
// tapping a door choosing or unchoosing it.
internal sealed class GatewayEditor : IPanelScreen
{
    private const float Margin = 10f;
    /// <summary>
    /// The base radius is the work radius plus Margin, at least LeastRadius, and the opening
    /// half-span is that times Wider: with a work radius of 30 the base is 40 and the map opens 46
    /// metres either side of the stone.
    /// </summary>
    private const float Wider = 1.15f;
    private const float LeastRadius = 20f;
    /// <summary>
    /// Measured in map pixels: a click must land within 16 pixels of a door's marker to pick it.
    /// </summary>
    private const float Reach = 16f;
    private const float ZoomStep = 1.25f;
    private const float ZoomLeast = 0.6f;
    private const float ZoomMost = 3.0f;
    /// <summary>
    /// Seconds the saved label stays up after a save or an automatic request.
    /// </summary>
    private const float SaidFor = 2.5f;

    private static readonly Color Ours = new Color(0.38f, 0.82f, 1f, 0.9f);

    private MapView _map;
    private Text _mode;
    private Text _count;
    private Text _zoom;
    private Text _saved;
    private Button _clear;
    private Button _save;
    private Frithstone _frithstone;
    /// <summary>
    /// Door ids chosen so far; they only become the stone's choice when the save button sends them.
    /// </summary>
    private readonly List<ZDOID> _draft = new();
    private readonly List<Door> _doors = new();
    private float _savedUntil;

    public void Build(RectTransform body)
    {
        var content = InnangardGui.Stack(body, 6f, fits: false);
        var top = InnangardGui.Row(content, "$inn_wayin_editor_title", 32f);
        top.Button("$inn_round_editor_back", 130f, InnangardGui.Drop);
        _mode = top.Value(240f, 16, TextAnchor.MiddleRight);
        InnangardGui.Note(content, Localization.instance.Localize("$inn_wayin_editor_desc"));
        var second = InnangardGui.Row(content, string.Empty, 30f);
        _count = second.Label;
        _zoom = second.Value(110f, 16, TextAnchor.MiddleRight);
        second.Stepper(direction => Zoom(direction), 34f);
        var mapArea = InnangardGui.Stack(content, 0f, fits: false, TextAnchor.MiddleCenter, expand: false);
        mapArea.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
        _map = MapView.Make(mapArea, 460f);
        _map.Clicked = (world, _) => Touch(world);
        var bottom = InnangardGui.Row(content, string.Empty, 32f);
        // Clearing only empties the draft; the stone keeps its saved choice until something is
        // sent.
        _clear = bottom.Button("$inn_round_clear", 130f, () => _draft.Clear());
        bottom.Button("$inn_wayin_use_automatic", 200f, () =>
        {
            // Automatic mode is requested and the draft emptied, since no doors are hand-picked in
            // that mode.
            _frithstone?.Gateways.RequestAutomatic();
            _draft.Clear();
            _savedUntil = Time.realtimeSinceStartup + SaidFor;
        });
        _saved = bottom.Value(90f, 16, TextAnchor.MiddleRight);
        _save = bottom.Button("$inn_wayin_save", 160f, () =>
        {
            _frithstone?.Gateways.RequestChoice(_draft);
            _savedUntil = Time.realtimeSinceStartup + SaidFor;
        });
    }

    public void Opened(Frithstone frithstone, object about)
    {
        _frithstone = frithstone;
        _draft.Clear();
        if (frithstone == null)
        {
            return;
        }
        // Only a configured stone has hand-picked doors to start from; in automatic mode the draft
        // starts empty.
        if (frithstone.Gateways.Configured)
        {
            _draft.AddRange(frithstone.Gateways.SavedIds);
        }
        _savedUntil = 0f;
        // Each opening recentres the map and resets the zoom to 1x.
        _map.Centre = frithstone.transform.position;
        _map.HalfSpan = Base(frithstone) * Wider;
        Refresh(frithstone);
    }

    private static float Base(Frithstone frithstone)
    {
        return Mathf.Max(LeastRadius, InnConfig.WorkRadius.Value + Margin);
    }

    private void Zoom(int direction)
    {
        if (_frithstone == null)
        {
            return;
        }
        // The half-span is clamped between these bounds, 0.6x to 3x of the opening view: from 46 m
        // it stays between about 15.3 m and 76.7 m, and one step in shrinks 46 to 36.8.
        var least = Base(_frithstone) * Wider / ZoomLeast;
        var most = Base(_frithstone) * Wider / ZoomMost;
        _map.HalfSpan = Mathf.Clamp(
            direction > 0 ? _map.HalfSpan / ZoomStep : _map.HalfSpan * ZoomStep, most, least);
    }

    private void Touch(Vector3 world)
    {
        // The pick is measured in pixels, so its reach stays the same on screen at any zoom.
        var at = _map.Canvas.ToPixel(world);
        Door hit = null;
        var nearest = Reach;
        foreach (var door in _doors)
        {
            if (door?.m_nview == null || !door.m_nview.IsValid())
            {
                continue;
            }
            var distance = Vector2.Distance(at, _map.Canvas.ToPixel(door.transform.position));
            // Keeps the closest door within Reach; on an exact tie the later door in the list
            // wins.
            if (distance <= nearest)
            {
                nearest = distance;
                hit = door;
            }
        }
        if (hit == null)
        {
            return;
        }
        var id = hit.m_nview.GetZDO().m_uid;
        // Remove fails only when the id was not chosen, so a tap toggles the door in or out of the
        // draft.
        if (!_draft.Remove(id))
        {
            _draft.Add(id);
        }
    }

    public void Refresh(Frithstone frithstone)
    {
        if (frithstone == null)
        {
            // With no frithstone the screen is closed instead of drawn.
            InnangardGui.Drop();
            return;
        }
        _frithstone = frithstone;
        _doors.Clear();
        _doors.AddRange(frithstone.Gateways.Doors);
        // A door that stopped being one while this screen was open leaves the choice.
        var standing = new HashSet<ZDOID>();
        foreach (var door in _doors)
        {
            if (door?.m_nview != null && door.m_nview.IsValid())
            {
                standing.Add(door.m_nview.GetZDO().m_uid);
            }
        }
        _draft.RemoveAll(id => !standing.Contains(id));

        _mode.text = Localization.instance.Localize(frithstone.Gateways.Configured
            ? "$inn_wayin_mode_manual"
            : "$inn_wayin_mode_automatic");
        _count.text = string.Format(Localization.instance.Localize("$inn_wayin_editor_count"),
            _doors.Count, _draft.Count);
        // Zoom is shown relative to the opening view: after two steps in, 46 / 29.44 reads as
        // 1.6x.
        _zoom.text = Localization.instance.Localize("$inn_round_zoom") + ": " +
            (Base(frithstone) * Wider / _map.HalfSpan).ToString("0.0") + "x";
        // The saved label is only re-evaluated here, so it clears on the first Refresh after the
        // time runs out.
        _saved.text = Time.realtimeSinceStartup < _savedUntil
            ? Localization.instance.Localize("$inn_round_saved") : string.Empty;
        // An empty draft cannot be saved or cleared; returning to automatic goes through its own
        // button.
        _clear.interactable = _draft.Count > 0;
        _save.interactable = _draft.Count > 0;
        Draw(frithstone);
    }

    private void Draw(Frithstone frithstone)
    {
        _map.Begin();
        var centre = frithstone.transform.position;
        _map.Footprint(centre);
        var pixelCentre = _map.Canvas.ToPixel(centre);
        // The ring's radius is the base radius in pixels, so it keeps its place on the ground as
        // the zoom changes.
        _map.Canvas.Ring(pixelCentre, Base(frithstone) * _map.Canvas.PixelsPerMetre, 2f,
            Ours);
        _map.Canvas.Disc(pixelCentre, 6f, new Color(1f, 0.72f, 0.15f, 1f));
        _map.Say(Localization.instance.Localize("$inn_area_legend_frithstone"), centre, 120f);
        foreach (var door in _doors)
        {
            if (door?.m_nview == null || !door.m_nview.IsValid())
            {
                continue;
            }
            // Chosen doors get a brighter, more opaque fill than the rest, and every door gets the
            // same dark outline.
            var chosen = _draft.Contains(door.m_nview.GetZDO().m_uid);
            var at = _map.Canvas.ToPixel(door.transform.position);
            _map.Canvas.Disc(at, 7f, chosen
                ? new Color(0.35f, 1f, 0.7f, 0.95f)
                : new Color(0.55f, 0.9f, 1f, 0.7f));
            _map.Canvas.Ring(at, 8f, 1.5f, new Color(0.1f, 0.09f, 0.07f, 0.9f));
        }
        _map.Rings(centre);
        _map.ScaleBar();
        _map.Canvas.Frame(new Vector2(1f, 1f),
            new Vector2(510f, 510f), 2f, Ours);
        _map.End();
    }
}
