using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>
/// The top-down picture: a <see cref="MapCanvas"/> fitted into its parent, with the grid, the work
/// targets, the labels and — where the host has them — the game's own map look underneath.
/// One of these is built per screen that shows the area; the screens differ in what they stack on
/// top, which is what <see cref="Begin"/>/<see cref="End"/> and the drawing calls are for.
/// </summary>
internal sealed class MapView
{
    internal MapCanvas Canvas => _canvas;
    internal RectTransform Root => _root;
    internal Vector3 Centre { get => _canvas.Centre; set => _canvas.Centre = value; }
    internal float HalfSpan { get => _canvas.HalfSpan; set => _canvas.HalfSpan = value; }
    /// <summary>
    /// Each callback is optional; null means the event is not reported. Hovered receives null while
    /// the pointer is off the picture.
    /// </summary>
    internal System.Action<Vector3, PointerEventData> Clicked;
    internal System.Action Panned;
    internal System.Action<Vector3?> Hovered;

    /// <summary>Where the <see cref="Leash"/> is centred.</summary>
    internal Vector3 Anchor;
    /// <summary>
    /// How far the centre may travel from <see cref="Anchor"/>; zero (its resting state) leaves it
    /// where the drag put it.
    /// </summary>
    internal float Leash;
    /// <summary>
    /// Only the horizontal distance counts. With Anchor at the origin and Leash 50, a centre
    /// dragged to (60, y, 80) is pulled back to (30, 0, 40).
    /// </summary>
    private void Tether()
    {
        if (Leash <= 0f) { return; }
        Vector3 off = _canvas.Centre - Anchor;
        off.y = 0f;
        if (off.magnitude > Leash) { _canvas.Centre = Anchor + off.normalized * Leash; }
    }

    /// <summary>The smallest half-span, in metres, that zooming in may reach.</summary>
    internal float Tightest = 12f;
    /// <summary>The largest half-span, in metres, that zooming out may reach.</summary>
    internal float Widest = 400f;
    /// <summary>
    /// Labels are pooled across redraws. _saying counts how many this redraw has used.
    /// </summary>
    private readonly System.Collections.Generic.List<Text> _said = new System.Collections.Generic.List<Text>();
    private int _saying;

    private const int MostRings = 6;
    private static readonly float[] RingSteps = { 10f, 25f, 50f, 100f };
    /// <summary>
    /// Background used when the game's map is not drawn underneath.
    /// </summary>
    private static readonly Color32 Bare = new Color32(24, 20, 15, 170);

    private MapView(RectTransform root, RawImage ground, MapCanvas canvas, RectTransform labels)
    {
        _root = root;
        _ground = ground;
        _canvas = canvas;
        _labels = labels;
    }

    /// <summary>A square picture `side` pixels across, laid out in `parent`.</summary>
    internal static MapView Make(RectTransform parent, float side)
    {
        // Children are drawn in the order they are added: ground at the bottom, then the drawing,
        // then labels on top.
        RectTransform holder = Holder("inn_map", parent);
        LayoutElement sizing = holder.gameObject.AddComponent<LayoutElement>();
        sizing.preferredWidth = side; sizing.minWidth = side; sizing.flexibleWidth = 0f;
        sizing.preferredHeight = side; sizing.minHeight = side;
        RectTransform groundRect = Holder("inn_map_ground", holder);
        InnangardGui.Fill(groundRect);
        RawImage ground = groundRect.gameObject.AddComponent<RawImage>();
        // White, so the map texture shows untinted.
        ground.color = Color.white;
        MapCanvas canvas = MapCanvas.Make(holder);
        InnangardGui.Fill(canvas.Root);
        RectTransform labels = Holder("inn_map_labels", holder);
        InnangardGui.Fill(labels);
        MapView view = new MapView(holder, ground, canvas, labels);
        // Drag and zoom live on the picture itself, so every screen that shows a map gets them for free.
        holder.gameObject.AddComponent<MapTouch>().View = view;
        return view;
    }

    private static RectTransform Holder(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.localScale = Vector3.one;
        return rect;
    }

    // ---- one redraw ----------------------------------------------------------

    /// <summary>Clears the picture and makes sure the grid is there under everything redrawn after.</summary>
    internal void Begin()
    {
        // Runs before Clear, because the drawing is cleared to transparent only when the game's
        // map shows through beneath it.
        bool game = ShowGround();
        _canvas.Clear(game ? new Color32(0, 0, 0, 0) : Bare);
        Grid();
        // Restarts label reuse; End hides whatever this redraw does not reach.
        _saying = 0;
    }

    /// <summary>Uploads the picture and puts away any label this redraw no longer reached.</summary>
    internal void End()
    {
        // These labels were used by an earlier redraw but not this one. They are hidden rather
        // than destroyed so the pool can reuse them.
        for (int i = _saying; i < _said.Count; i++)
        {
            if (_said[i].gameObject.activeSelf) { _said[i].gameObject.SetActive(false); }
        }
        _canvas.Apply();
    }

    private readonly RectTransform _root;
    private readonly RawImage _ground;
    private readonly MapCanvas _canvas;
    private readonly RectTransform _labels;

    /// <summary>
    /// Shows the game's map texture under the picture when there is one, lined up with
    /// <see cref="Canvas"/>'s drawing space.
    /// </summary>
    private bool ShowGround()
    {
        Minimap map = Minimap.instance;
        // Zero sizes would divide by zero below.
        if (Game.m_noMap || map == null || map.m_mapTexture == null || map.m_textureSize <= 0
            || map.m_pixelSize <= 0f)
        {
            _ground.enabled = false;
            return false;
        }
        _ground.enabled = true;
        _ground.texture = map.m_mapTexture;
        // The game's map covers m_textureSize * m_pixelSize metres, centred on the world origin.
        float drawn = map.m_textureSize * map.m_pixelSize;
        // With, say, 2048 texels of 12 m each, drawn is 24576 m. A HalfSpan of 60 then shows about
        // 0.49% of the texture.
        float fraction = HalfSpan * 2f / drawn;
        _ground.uvRect = new Rect(Centre.x / drawn + 0.5f - fraction * 0.5f,
            Centre.z / drawn + 0.5f - fraction * 0.5f, fraction, fraction);
        return true;
    }

    /// <summary>Faint quarter lines under everything, so a bare picture still has a grid.</summary>
    internal void Grid()
    {
        Color32 faint = new Color(0.88f, 0.78f, 0.58f, 0.16f);
        for (int i = 1; i < 4; i++)
        {
            // Lines fall at 128, 256 and 384 pixels.
            float at = MapCanvas.Size * i / 4f;
            _canvas.Line(new Vector2(at, 0f), new Vector2(at, MapCanvas.Size), 1f, faint);
            _canvas.Line(new Vector2(0f, at), new Vector2(MapCanvas.Size, at), 1f, faint);
        }
    }

    /// <summary>
    /// Distance rings round `about`, stepped to suit how far out the picture reaches so that one
    /// zoomed right in does not turn into a wall of them across the whole ground.
    /// </summary>
    internal void Rings(Vector3 about)
    {
        float step = RingStep(HalfSpan);
        Color32 band = new Color(0.95f, 0.87f, 0.65f, 0.28f);
        Vector2 centre = _canvas.ToPixel(about);
        float perMetre = _canvas.PixelsPerMetre;
        for (int i = 1; i <= MostRings; i++)
        {
            float metres = step * i;
            // Stops at rings more than 5% past the edge, and at most at MostRings. HalfSpan 60
            // gives rings at 10–60 m; HalfSpan 12 gives only the 10 m ring.
            if (metres > HalfSpan * 1.05f) { break; }
            _canvas.Ring(centre, metres * perMetre, 1f, band);
            // Each label sits where the ring crosses +z, at the top of the ring on the picture.
            Say(string.Format("{0:0}m", metres), about + new Vector3(0f, 0f, metres), 60f);
        }
    }

    internal static float RingStep(float halfSpan)
    {
        // These thresholds must rise in step with the RingSteps order.
        if (halfSpan <= 60f) { return RingSteps[0]; }
        if (halfSpan <= 140f) { return RingSteps[1]; }
        if (halfSpan <= 300f) { return RingSteps[2]; }
        return RingSteps[3];
    }

    /// <summary>A metre bar in the corner.</summary>
    internal void ScaleBar()
    {
        float metres = RingStep(HalfSpan);
        float length = metres * _canvas.PixelsPerMetre;
        // At HalfSpan 60 the bar is 10 m, about 42.7 pixels. The upper limit is 307.2 pixels.
        if (length < 12f || length > MapCanvas.Size * 0.6f) { return; }   // too short to read, or too long to be honest
        Color32 colour = new Color(0.98f, 0.92f, 0.78f, 0.95f);
        float inset = 14f, base_ = 18f;
        _canvas.Line(new Vector2(inset, base_), new Vector2(inset + length, base_), 2f, colour);
        _canvas.Line(new Vector2(inset, base_ - 4f), new Vector2(inset, base_ + 4f), 2f, colour);
        _canvas.Line(new Vector2(inset + length, base_ - 4f), new Vector2(inset + length, base_ + 4f), 2f, colour);
        SayAt(string.Format("{0:0} m", metres), new Vector2(inset + length * 0.5f, base_ + 16f), length + 40f);
    }

    /// <summary>The settlement's footprint cells, drawn to the scale the picture is at.</summary>
    internal void Footprint(Vector3 home)
    {
        if (!SettlementFootprint.TryGetGrid(home, out bool[] cells, out int n, out float minX, out float minZ, out float pitch)) { return; }
        Color32 area = new Color(0.42f, 0.85f, 0.5f, 0.22f);
        for (int iy = 0; iy < n; iy++)
        {
            int runStart = -1;
            // Runs to n inclusive so that a run reaching the last column is still closed. Merging
            // a row's run into one rectangle keeps shared cell edges from being blended twice.
            for (int ix = 0; ix <= n; ix++)
            {
                bool inRun = ix < n && cells[iy * n + ix];
                if (inRun && runStart < 0) { runStart = ix; }
                else if (!inRun && runStart >= 0)
                {
                    Vector2 a = _canvas.ToPixel(new Vector3(minX + runStart * pitch, 0f, minZ + iy * pitch));
                    Vector2 b = _canvas.ToPixel(new Vector3(minX + ix * pitch, 0f, minZ + (iy + 1) * pitch));
                    _canvas.Fill(a, b - a, area);
                    runStart = -1;
                }
            }
        }
    }

    /// <summary>Every tree, log, deposit, loose pickable and wild creature, as a coloured dot.</summary>
    internal void WorkTargets()
    {
        Color32 wood = new Color(0.42f, 0.78f, 0.35f, 0.85f);
        foreach (TreeBase tree in SceneObjectCache.Get<TreeBase>(2f)) { Mark(tree?.transform, wood, 1.8f); }
        foreach (TreeLog log in SceneObjectCache.Get<TreeLog>(2f)) { Mark(log?.transform, wood, 2.2f); }
        Color32 stone = new Color(0.62f, 0.72f, 0.92f, 0.9f);
        foreach (MineRock5 rock in SceneObjectCache.Get<MineRock5>(2f)) { Mark(rock?.transform, stone, 2.4f); }
        Color32 forage = new Color(0.95f, 0.55f, 0.85f, 0.9f);
        foreach (Pickable pick in SceneObjectCache.Get<Pickable>(2f))
        {
            // Pickables already picked are left off.
            if (pick != null && !pick.GetPicked()) { Mark(pick.transform, forage, 1.8f); }
        }
        Color32 beast = new Color(0.95f, 0.6f, 0.28f, 0.9f);
        foreach (Character who in Character.GetAllCharacters())
        {
            // Living wild creatures only: not a player, not a settler, not tamed.
            if (who != null && !who.IsDead() && !who.IsPlayer() && !(who is SettlerBody) && !who.IsTamed()) { Mark(who.transform, beast, 2.4f); }
        }
    }

    internal void Mark(Transform what, Color32 colour, float radius)
    {
        // Only the horizontal position is used; null or destroyed targets are skipped.
        if (what != null) { _canvas.Disc(_canvas.ToPixel(what.position), radius, colour); }
    }

    /// <summary>A label standing on the picture at a world position.</summary>
    internal void Say(string words, Vector3 at, float width) => SayAt(words, _canvas.ToPixel(at), width);

    internal void SayAt(string words, Vector2 pixel, float width)
    {
        Text label = Next();
        label.text = words;
        RectTransform rect = label.rectTransform;
        // The anchor is a fraction of the picture: pixel (384, 256) becomes (0.75, 0.5). Clamping
        // keeps labels at the edges rather than off the picture.
        float fx = Mathf.Clamp01(pixel.x / MapCanvas.Size), fy = Mathf.Clamp01(pixel.y / MapCanvas.Size);
        rect.anchorMin = new Vector2(fx, fy); rect.anchorMax = new Vector2(fx, fy);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, 18f);
    }

    private Text Next()
    {
        // Reuses pooled labels in order before making any new one.
        if (_saying < _said.Count)
        {
            Text reused = _said[_saying++];
            if (!reused.gameObject.activeSelf) { reused.gameObject.SetActive(true); }
            return reused;
        }
        Text fresh = InnangardGui.Write(_labels, string.Empty, 12, new Color(0.98f, 0.92f, 0.78f, 0.95f), TextAnchor.MiddleCenter);
        _said.Add(fresh);
        _saying++;
        return fresh;
    }

    // ---- the pointer handler -------------------------------------------------

    /// <summary>
    /// Drag to pan, wheel to zoom, click to pick a world point, and the world point under the
    /// mouse reported every frame.
    /// </summary>
    private sealed class MapTouch : MonoBehaviour, IDragHandler, IScrollHandler, IPointerClickHandler
    {
        internal MapView View;

        public void OnDrag(PointerEventData pointer)
        {
            if (View == null) { return; }
            RectTransform mine = View._root;
            // Converts a screen drag into picture pixels. A map shown 256 wide doubles it. Width
            // is used for both axes because the holder is square.
            float pixels = MapCanvas.Size / Mathf.Max(1f, mine.rect.width);
            View._canvas.Drag(pointer.delta * pixels);
            // The leash is applied before Panned, so listeners see the clamped centre.
            View.Tether();
            View.Panned?.Invoke();
        }

        public void OnScroll(PointerEventData pointer)
        {
            if (View == null) { return; }
            // Wheel up zooms in, down zooms out.
            float times = pointer.scrollDelta.y > 0f ? 1.2f : 1f / 1.2f;
            // HalfSpan is divided by times, so wheel up takes 60 to 50.
            View._canvas.Zoom(times, View.Tightest, View.Widest);
            View.Panned?.Invoke();
        }

        private void Update()
        {
            // The pointer is only tracked while something listens for it.
            if (View?.Hovered == null) { return; }
            RectTransform rect = View._root;
            Camera cam = null;
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            // A screen-space overlay canvas needs a null camera for the conversion.
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) { cam = canvas.worldCamera; }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, Input.mousePosition, cam, out Vector2 local)
                || !rect.rect.Contains(local))
            {
                View.Hovered(null);
                return;
            }
            Rect r = rect.rect;
            // Uses the same mapping as TryPixelAt, but reads the mouse directly because Update has
            // no pointer event.
            Vector2 pixel = new Vector2((local.x - r.xMin) / Mathf.Max(0.01f, r.width) * MapCanvas.Size,
                (local.y - r.yMin) / Mathf.Max(0.01f, r.height) * MapCanvas.Size);
            View.Hovered(View._canvas.ToWorld(pixel));
        }

        public void OnPointerClick(PointerEventData pointer)
        {
            // The release at the end of a drag is ignored, so panning never picks a point.
            if (View == null || pointer.dragging || View.Clicked == null) { return; }
            if (View._canvas.TryWorldAt(pointer, pointer.pressEventCamera, out Vector3 spot))
            { View.Clicked(spot, pointer); }
        }
    }
}
