using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// The settlement drawn as a map: the ground, the edge, how far the axe
    /// and petition go, where the work is and who is out in it. Shared by the
    /// frithstone board and the chart so the two never drift apart.
    /// </summary>
    internal sealed class MapView
    {
        private readonly RectTransform _root;
        private readonly RawImage _ground;
        private readonly MapCanvas _canvas;
        private readonly RectTransform _labels;

        internal Action<Vector3, PointerEventData> Clicked;
        internal Action Panned;

        internal MapCanvas Canvas
        {
            get { return _canvas; }
        }

        internal RectTransform Root
        {
            get { return _root; }
        }

        internal Vector3 Centre
        {
            get { return _canvas.Centre; }
            set { _canvas.Centre = value; }
        }

        internal float HalfSpan
        {
            get { return _canvas.HalfSpan; }
            set { _canvas.HalfSpan = value; }
        }

        /// <summary>Where the map is looking back out to — the hearth it opened on.</summary>
        internal Vector3 Anchor;

        /// <summary>
        /// How far the middle may sit from <see cref="Anchor"/> while dragging.
        /// Zero leaves the map free to travel anywhere.
        /// </summary>
        internal float Leash;

        /// <summary>
        /// Pulls the middle back onto a circle of radius Leash about Anchor. For example, with
        /// Leash 50 and a sway of (80, 0, 60), whose length is 100, the centre lands at Anchor +
        /// (40, 0, 30).
        /// </summary>
        private void Tether()
        {
            // Zero or below means no leash, so the map may be dragged anywhere.
            if (Leash <= 0f) return;

            Vector3 sway = _canvas.Centre - Anchor;
            // Height is dropped so the leash is measured across the ground only.
            sway.y = 0f;
            if (sway.magnitude > Leash) _canvas.Centre = Anchor + sway.normalized * Leash;
        }

        /// <summary>
        /// What the pointer is over, in the world - or nothing, when it is not
        /// over the map at all.
        /// </summary>
        internal Action<Vector3?> Hovered;

        // Ring captions are dealt like playing cards: the ones already on
        // the canvas are borrowed before the set grows, so nothing is built twice.
        private readonly List<Text> _said = new List<Text>();
        /// <summary>
        /// How many captions this picture has used so far. Begin resets it to zero, and End hides
        /// every caption from this index onward.
        /// </summary>
        private int _saying;

        /// <summary>The deepest in one may look.</summary>
        internal float Tightest = 12f;
        /// <summary>The furthest out.</summary>
        internal float Widest = 400f;

        private const int MostRings = 6;
        /// <summary>
        /// The picture's side in canvas pixels. Grid lines, hover mapping and caption anchors all
        /// treat pixel coordinates as running from 0 to Side.
        /// </summary>
        private const int Side = 512;
        /// <summary>
        /// Kept in ascending order, matching the span thresholds in RingStep.
        /// </summary>
        private static readonly float[] RingSteps = { 10f, 25f, 50f, 100f };

        private MapView(RectTransform root, RawImage ground, MapCanvas canvas,
            RectTransform labels)
        {
            _root = root;
            _ground = ground;
            _canvas = canvas;
            _labels = labels;
        }

        internal static MapView Make(RectTransform parent, float side)
        {
            RectTransform root = Holder("inn_map", parent);
            LayoutElement element = root.gameObject.AddComponent<LayoutElement>();
            element.preferredWidth = side;
            element.minWidth = side;
            element.flexibleWidth = 0f;
            element.preferredHeight = side;
            element.minHeight = side;

            RectTransform groundRoom = Holder("inn_map_ground", root);
            InnangardGui.Fill(groundRoom);
            RawImage ground = groundRoom.gameObject.AddComponent<RawImage>();
            ground.color = Color.white;

            MapCanvas canvas = MapCanvas.Make(root);
            InnangardGui.Fill(canvas.Root);

            RectTransform labels = Holder("inn_map_labels", root);
            InnangardGui.Fill(labels);

            MapView view = new MapView(root, ground, canvas, labels);

            MapTouch touch = root.gameObject.AddComponent<MapTouch>();
            touch.View = view;
            return view;
        }

        private static RectTransform Holder(string name, Transform parent)
        {
            // Layer 5 is Unity's built-in UI layer.
            RectTransform rect = new GameObject(name, typeof(RectTransform)) { layer = 5 }
                .GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            return rect;
        }

        /// <summary>
        /// Start a fresh picture: the ground first, then whatever the caller
        /// draws on top of it, then <see cref="End"/> to spend the pixels.
        /// </summary>
        internal void Begin()
        {
            // Must run before Clear, because whether there is ground decides the clear colour.
            bool haveGround = ShowGround();
            // Over the minimap the canvas sits clear; where there is no minimap
            // it must hide the screen behind it.
            _canvas.Clear(haveGround ? new Color32(0, 0, 0, 0) : Bare);
            Grid();
            // Captions are handed out again from the first one, reusing last picture's labels.
            _saying = 0;
        }

        /// <summary>
        /// Partly opaque (0xAA alpha), so a map with no minimap still stands out from whatever is
        /// behind it.
        /// </summary>
        private static readonly Color32 Bare = new Color32(0x18, 0x14, 0x0F, 0xAA);

        /// <summary>
        /// Spend the pixels, and send away the captions that were not used this time.
        /// </summary>
        internal void End()
        {
            // Captions past _saying were not asked for this time. They are hidden rather than
            // destroyed, so the next picture can borrow them.
            for (int i = _saying; i < _said.Count; i++)
            {
                if (_said[i].gameObject.activeSelf) _said[i].gameObject.SetActive(false);
            }

            // Apply comes last so everything drawn since Begin is in the pixels that are sent.
            _canvas.Apply();
        }

        /// <summary>
        /// The world minimap, the part of it under the view. Returns false when
        /// there is no map to show.
        /// </summary>
        private bool ShowGround()
        {
            Minimap map = Minimap.instance;
            // A texture size or pixel size of zero or below would divide by zero when the UV view
            // is worked out below.
            bool unusable = Game.m_noMap || map == null || map.m_mapTexture == null
                || map.m_textureSize <= 0 || map.m_pixelSize <= 0f;
            if (unusable)
            {
                _ground.enabled = false;
                return false;
            }

            _ground.enabled = true;
            _ground.texture = map.m_mapTexture;

            // The world's origin sits at the texture's centre, hence the +0.5. For example, a
            // texture of 2048 at 12 m per pixel spans 24576 m. A HalfSpan of 100 then gives a view
            // of about 0.0081 of the texture, which at Centre.x 0 starts near u 0.496.
            float worldSpan = map.m_textureSize * map.m_pixelSize;
            float view = HalfSpan * 2f / worldSpan;
            _ground.uvRect = new Rect(Centre.x / worldSpan + 0.5f - view * 0.5f,
                Centre.z / worldSpan + 0.5f - view * 0.5f, view, view);
            return true;
        }

        /// <summary>Quarters of the frame, so distance has marks.</summary>
        internal void Grid()
        {
            Color32 faint = new Color(0.88f, 0.78f, 0.58f, 0.16f);
            // Three lines each way, at 128, 256 and 384 for a Side of 512.
            for (int i = 1; i < 4; i++)
            {
                float at = Side * i / 4f;
                _canvas.Line(new Vector2(at, 0f), new Vector2(at, Side), 1f, faint);
                _canvas.Line(new Vector2(0f, at), new Vector2(Side, at), 1f, faint);
            }
        }

        /// <summary>
        /// Circles about a point, in the metres a span of the map has.
        /// </summary>
        internal void Rings(Vector3 about)
        {
            float step = RingStep(HalfSpan);
            Color32 mark = new Color(0.95f, 0.87f, 0.65f, 0.28f);
            Vector2 pixel = _canvas.ToPixel(about);
            float perMetre = _canvas.PixelsPerMetre;

            for (int i = 1; i <= MostRings; i++)
            {
                float metres = step * i;
                // The 5% slack lets a ring that falls right on the edge still be drawn. For
                // example, HalfSpan 100 uses a step of 25 and draws rings at 25, 50, 75 and 100.
                // There are never more than MostRings.
                if (metres > HalfSpan * 1.05f) break;

                _canvas.Ring(pixel, metres * perMetre, 1f, mark);
                // Each caption sits at the top of its ring, metres along +z from the centre.
                Say(string.Format("{0:0}m", metres), about + new Vector3(0f, 0f, metres), 60f);
            }
        }

        /// <summary>The spacing whose marks remain legible at this span — a settlement and half a world share one chart.</summary>
        internal static float RingStep(float halfSpan)
        {
            // For example, a half-span of 60 uses 10 m steps, which fit six rings (60 m ≤ 63 m).
            if (halfSpan <= 60f) return RingSteps[0];
            if (halfSpan <= 140f) return RingSteps[1];
            if (halfSpan <= 300f) return RingSteps[2];
            return RingSteps[3];
        }

        /// <summary>
        /// A scale bar in a corner, for maps that have no rings. Drawn only
        /// when the bar would fit and show.
        /// </summary>
        internal void ScaleBar()
        {
            float metres = RingStep(HalfSpan);
            float barPixels = metres * _canvas.PixelsPerMetre;
            // Below 12 px the bar is unreadable, and above 60% of Side (307.2 px) it would overrun
            // the corner.
            if (barPixels < 12f || barPixels > Side * 0.6f) return;

            Color32 mark = new Color(0.98f, 0.92f, 0.78f, 0.95f);
            float x = 14f;
            float y = 18f;
            _canvas.Line(new Vector2(x, y), new Vector2(x + barPixels, y), 2f, mark);
            // End ticks stand 4 px above and below the bar.
            _canvas.Line(new Vector2(x, y - 4f), new Vector2(x, y + 4f), 2f, mark);
            _canvas.Line(new Vector2(x + barPixels, y - 4f), new Vector2(x + barPixels, y + 4f), 2f, mark);
            SayAt(string.Format("{0:0} m", metres), new Vector2(x + barPixels * 0.5f, y + 16f), barPixels + 40f);
        }

        /// <summary>
        /// The settlement's built floor, filled in on the map one run of cells
        /// at a time.
        /// </summary>
        internal void Footprint(Vector3 home)
        {
            // Cells are row-major, indexed row * resolution + column, with each cell cellSize
            // metres across.
            if (!SettlementFootprint.TryGetGrid(home, out bool[] cells, out int resolution, out float originX,
                    out float originZ, out float cellSize))
            {
                return;
            }

            Color32 floor = new Color(0.42f, 0.85f, 0.5f, 0.22f);
            for (int row = 0; row < resolution; row++)
            {
                int runFrom = -1;

                // Going one column past the end acts as a sentinel, so a run reaching the last
                // cell is still closed and drawn.
                for (int column = 0; column <= resolution; column++)
                {
                    bool built = column < resolution && cells[row * resolution + column];

                    if (built && runFrom < 0)
                    {
                        runFrom = column;
                    }
                    else if (!built && runFrom >= 0)
                    {
                        // The run's rectangle spans from its lower corner (runFrom, row) to its
                        // upper corner (column, row + 1) in cell units.
                        Vector2 from = _canvas.ToPixel(new Vector3(originX + runFrom * cellSize, 0f,
                            originZ + row * cellSize));
                        Vector2 to = _canvas.ToPixel(new Vector3(originX + column * cellSize, 0f,
                            originZ + (row + 1) * cellSize));
                        _canvas.Fill(from, to - from, floor);
                        runFrom = -1;
                    }
                }
            }
        }

        /// <summary>The work the axe can reach from the stone.</summary>
        internal void WorkTargets()
        {
            Color32 tree = new Color(0.42f, 0.78f, 0.35f, 0.85f);
            foreach (TreeBase trunk in SceneObjectCache.Get<TreeBase>(2f))
            {
                Mark(trunk?.transform, tree, 1.8f);
            }

            foreach (TreeLog log in SceneObjectCache.Get<TreeLog>(2f))
            {
                Mark(log?.transform, tree, 2.2f);
            }

            Color32 rock = new Color(0.62f, 0.72f, 0.92f, 0.9f);
            foreach (MineRock5 vein in SceneObjectCache.Get<MineRock5>(2f))
            {
                Mark(vein?.transform, rock, 2.4f);
            }

            Color32 forage = new Color(0.95f, 0.55f, 0.85f, 0.9f);
            foreach (Pickable bush in SceneObjectCache.Get<Pickable>(2f))
            {
                // Bushes already picked are left off.
                if (bush != null && !bush.GetPicked()) Mark(bush.transform, forage, 1.8f);
            }

            // Wild creatures: anything alive that is not a player, a settler or tame.
            Color32 wild = new Color(0.95f, 0.6f, 0.28f, 0.9f);
            foreach (Character animal in Character.GetAllCharacters())
            {
                // Anything dead, a player, a settler or tame is skipped.
                if (animal == null || animal.IsDead() || animal.IsPlayer()
                    || animal is SettlerBody || animal.IsTamed()) continue;

                Mark(animal.transform, wild, 2.4f);
            }
        }

        internal void Mark(Transform what, Color32 colour, float radius)
        {
            if (what != null) _canvas.Disc(_canvas.ToPixel(what.position), radius, colour);
        }

        /// <summary>One small caption, placed where the world point falls on the map.</summary>
        internal void Say(string words, Vector3 at, float width)
        {
            SayAt(words, _canvas.ToPixel(at), width);
        }

        internal void SayAt(string words, Vector2 pixel, float width)
        {
            Text text = Next();
            text.text = words;
            RectTransform rect = text.rectTransform;
            // Clamping keeps captions inside the frame even when their point lies off the map.
            float u = Mathf.Clamp01(pixel.x / Side);
            float v = Mathf.Clamp01(pixel.y / Side);
            // Equal min and max anchors pin the caption to a single point, so sizeDelta is its
            // full size.
            rect.anchorMin = new Vector2(u, v);
            rect.anchorMax = new Vector2(u, v);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(width, 18f);
        }

        private Text Next()
        {
            if (_saying < _said.Count)
            {
                Text borrowed = _said[_saying++];
                if (!borrowed.gameObject.activeSelf) borrowed.gameObject.SetActive(true);
                return borrowed;
            }

            Text made = InnangardGui.Write(_labels, string.Empty, 13, new Color(0.98f, 0.92f, 0.78f, 0.95f),
                TextAnchor.MiddleCenter);
            _said.Add(made);
            _saying++;
            return made;
        }

        /// <summary>
        /// Panning, zooming, hovering and clicking for a map the picture is
        /// painted on.
        /// </summary>
        private sealed class MapTouch : MonoBehaviour, IDragHandler, IScrollHandler, IPointerClickHandler
        {
            internal MapView View;

            /// <summary>
            /// Lets the canvas let go of what it holds when the map's object goes away.
            /// </summary>
            private void OnDestroy()
            {
                View?._canvas?.Forget();
            }

            public void OnDrag(PointerEventData pointer)
            {
                if (View == null) return;

                RectTransform rect = View._root;
                // The delta is in screen pixels; the picture is Side pixels
                // across whatever width the rectangle has.
                float perPixel = Side / Mathf.Max(1f, rect.rect.width);
                View._canvas.Drag(pointer.delta * perPixel);
                // The leash is applied after the move, so it clamps the new centre.
                View.Tether();
                View.Panned?.Invoke();
            }

            public void OnScroll(PointerEventData pointer)
            {
                if (View == null) return;

                // Each notch scales by 1.2 or its inverse, and Zoom is bounded by Tightest and
                // Widest.
                float factor = pointer.scrollDelta.y > 0f ? 1.2f : 1f / 1.2f;
                View._canvas.Zoom(factor, View.Tightest, View.Widest);
                View.Panned?.Invoke();
            }

            /// <summary>
            /// The pointer is asked for where it is every frame and reported to
            /// the map, so whoever listens knows where the pointer is while,
            /// and only while, it is over the map.
            /// </summary>
            private void Update()
            {
                if (View?.Hovered == null) return;

                RectTransform rect = View._root;
                Camera camera = null;
                Canvas owner = rect.GetComponentInParent<Canvas>();
                // An overlay canvas needs a null camera for the screen-to-rectangle conversion.
                // Any other render mode needs the canvas's own camera.
                if (owner != null && owner.renderMode != RenderMode.ScreenSpaceOverlay) camera = owner.worldCamera;

                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, Input.mousePosition,
                        camera, out Vector2 local) && rect.rect.Contains(local))
                {
                    Rect bounds = rect.rect;
                    // The position inside the rectangle is rescaled to 0..Side. The 0.01 floor
                    // guards a collapsed rectangle.
                    Vector2 pixel = new Vector2((local.x - bounds.xMin) / Mathf.Max(0.01f, bounds.width) * Side,
                        (local.y - bounds.yMin) / Mathf.Max(0.01f, bounds.height) * Side);
                    View.Hovered(View._canvas.ToWorld(pixel));
                }
                else
                {
                    View.Hovered(null);
                }
            }

            public void OnPointerClick(PointerEventData pointer)
            {
                // Releasing a drag also raises a click, which is ignored here so panning never
                // counts as a click.
                if (View == null || pointer.dragging || View.Clicked == null) return;

                // The camera is the one that rendered the canvas; reading from
                // another gives a position that does not correspond to the click.
                if (View._canvas.TryWorldAt(pointer, pointer.pressEventCamera, out Vector3 world))
                {
                    View.Clicked(world, pointer);
                }
            }
        }
    }
}
