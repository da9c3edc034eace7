using System;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>
/// A drawing board: a square bitmap in a RawImage with simple drawing (discs, rings, lines,
/// arrows, rectangles), mapping between picture pixels and world metres, and pointer hit testing.
/// <see cref="Apply"/> uploads the picture once after a batch of strokes.
/// </summary>
internal sealed class MapCanvas
{
    /// <summary>Pixels a side.</summary>
    internal const int Size = 512;

    private readonly Texture2D _texture;
    private readonly Color32[] _pixels;
    private readonly RawImage _image;
    private bool _dirty;

    /// <summary>World point at the middle of the picture.</summary>
    internal Vector3 Centre { get; set; }

    /// <summary>Metres from the <see cref="Centre"/> to the nearest edge of the picture.</summary>
    internal float HalfSpan { get; set; } = 60f;

    /// <summary>The picture's own rectangle.</summary>
    internal RectTransform Root => _image.rectTransform;

    private MapCanvas(Texture2D texture, Color32[] pixels, RawImage image)
    {
        _texture = texture;
        _pixels = pixels;
        _image = image;
    }

    /// <summary>Builds the picture under <paramref name="parent"/>.</summary>
    internal static MapCanvas Make(RectTransform parent)
    {
        // No mipmaps and clamped edges, so bilinear filtering never blends in the opposite border.
        Texture2D texture = new(Size, Size, TextureFormat.RGBA32, false) { name = "inn_map", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        GameObject made = new("inn_map_canvas", typeof(RectTransform)) { layer = 5 };
        RectTransform rect = made.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.localScale = Vector3.one;
        RawImage image = made.AddComponent<RawImage>();
        image.texture = texture;
        // Indexed as y * Size + x, with row 0 at the bottom, as SetPixels32 expects.
        return new MapCanvas(texture, new Color32[Size * Size], image);
    }

    /// <summary>Paints every pixel one colour - a blank page.</summary>
    internal void Clear(Color32 colour)
    {
        for (int item = 0; item < _pixels.Length; item++) _pixels[item] = colour;
        _dirty = true;
    }

    /// <summary>Uploads the picture when anything was drawn since the last upload - call once per repaint.</summary>
    internal void Apply()
    {
        if (!_dirty) return;
        _texture.SetPixels32(_pixels);
        // No mipmap rebuild, because the texture was made without mipmaps.
        _texture.Apply(false);
        _dirty = false;
    }

    /// <summary>One pixel, blended over what is there when it is not opaque.</summary>
    internal void Plot(int x, int y, Color32 colour)
    {
        // Off-picture or fully transparent points are dropped, so shapes may run over the edges.
        if (x < 0 || y < 0 || x >= Size || y >= Size || colour.a == 0) return;
        int at = y * Size + x;
        if (colour.a == byte.MaxValue)
        {
            _pixels[at] = colour;  // the common case: one write, no blend.
            _dirty = true;
            return;
        }
        Color32 under = _pixels[at];
        // Integer blend: red 200 at alpha 128 over red 0 gives (200*128 + 0*127)/255 = 100.
        int ink = colour.a, gap = byte.MaxValue - ink;
        _pixels[at] = new Color32((byte)((colour.r * ink + under.r * gap) / byte.MaxValue),
                                  (byte)((colour.g * ink + under.g * gap) / byte.MaxValue),
                                  (byte)((colour.b * ink + under.b * gap) / byte.MaxValue),
                                  (byte)Mathf.Min(byte.MaxValue, colour.a + under.a * gap / byte.MaxValue));
        _dirty = true;
    }

    /// <summary>A filled disc of <paramref name="radius"/> pixels, on a pixel centre.</summary>
    internal void Disc(Vector2 at, float radius, Color32 colour)
    {
        // A zero or negative radius draws nothing.
        if (radius <= 0f) return;
        int left = Mathf.FloorToInt(at.x - radius);
        int right = Mathf.CeilToInt(at.x + radius);
        int bottom = Mathf.FloorToInt(at.y - radius);
        int top = Mathf.CeilToInt(at.y + radius);
        float edge = radius * radius;
        for (int row = bottom; row <= top; row++)
        {
            for (int column = left; column <= right; column++)
            {
                // A pixel is painted when its centre (column + 0.5) lies within the radius.
                float horizontal = column + 0.5f - at.x;
                float vertical = row + 0.5f - at.y;
                if (horizontal * horizontal + vertical * vertical <= edge) Plot(column, row, colour);
            }
        }
    }

    /// <summary>An outline round <paramref name="at"/>.</summary>
    internal void Ring(Vector2 at, float radius, float thickness, Color32 colour)
    {
        if (radius <= 0f || thickness <= 0f) return;
        // The inner radius is clamped to 0, so a thickness wider than the diameter draws a solid
        // disc.
        float outer = radius + thickness * 0.5f, inner = Mathf.Max(0f, radius - thickness * 0.5f);
        int top = Mathf.FloorToInt(at.y - outer), bottom = Mathf.CeilToInt(at.y + outer);
        float outerEdge = outer * outer, innerEdge = inner * inner;
        for (int row = top; row <= bottom; row++)
        {
            float vertical = row + 0.5f - at.y;
            float beyond = outerEdge - vertical * vertical;
            if (beyond < 0f) continue;
            float reach = Mathf.Sqrt(beyond);
            // These are the columns whose centres fall within reach, the same centre rule used by
            // Disc.
            int left = Mathf.CeilToInt(at.x - reach - 0.5f), right = Mathf.FloorToInt(at.x + reach - 0.5f);
            // Rows above or below the hole are solid from edge to edge.
            if (innerEdge <= vertical * vertical) { for (int column = left; column <= right; column++) Plot(column, row, colour); continue; }
            float within = Mathf.Sqrt(innerEdge - vertical * vertical);
            int holeLeft = Mathf.CeilToInt(at.x - within - 0.5f), holeRight = Mathf.FloorToInt(at.x + within - 0.5f);
            // The painted runs lie left of holeLeft and right of holeRight.
            for (int column = left; column <= right; column++) if (column < holeLeft) Plot(column, row, colour);
            for (int column = Mathf.Max(left, holeRight + 1); column <= right; column++) Plot(column, row, colour);
        }
    }

    /// <summary>A straight stroke: axis-aligned runs are filled rectangles; anything else is a
    /// run of discs along its length.</summary>
    internal void Line(Vector2 from, Vector2 to, float thickness, Color32 colour)
    {
        if (Mathf.Abs(from.x - to.x) < 0.01f)
        {
            // The +1 covers both end pixels. From y 10 to 20 at x 5 with thickness 2, this fills
            // columns 4 to 5 and rows 10 to 20.
            Fill(new Vector2(from.x - thickness * 0.5f, Mathf.Min(from.y, to.y)),
                 new Vector2(thickness, Mathf.Abs(to.y - from.y) + 1f), colour);
            return;
        }
        if (Mathf.Abs(from.y - to.y) < 0.01f)
        {
            Fill(new Vector2(Mathf.Min(from.x, to.x), from.y - thickness * 0.5f),
                 new Vector2(Mathf.Abs(to.x - from.x) + 1f, thickness), colour);
            return;
        }
        float span = Vector2.Distance(from, to);
        if (span < 0.5f) { Disc(from, thickness * 0.5f, colour); return; }
        // Discs are spaced at most one pixel apart, steps + 1 of them, so the stroke has no gaps.
        int steps = Mathf.CeilToInt(span);
        // A radius of at least 0.5 still covers the pixel centre under each point.
        float radius = Mathf.Max(0.5f, thickness * 0.5f);
        for (int step = 0; step <= steps; step++) Disc(Vector2.Lerp(from, to, (float)step / steps), radius, colour);
    }

    /// <summary>A stroke with an arrowhead at the tip.</summary>
    internal void Arrow(Vector2 from, Vector2 to, float thickness, float head, Color32 colour)
    {
        Line(from, to, thickness, colour);
        Vector2 back = (from - to).normalized;
        // A zero vector normalizes to zero, so a zero-length arrow gets no head.
        if (back.sqrMagnitude < 0.001f) return;   // standing on it
        Vector2 side = new(-back.y, back.x);
        // Each barb runs about 26.6° off the shaft and is about 1.12 × head long.
        Line(to, to + (back + side * 0.5f) * head, thickness, colour);
        Line(to, to + (back - side * 0.5f) * head, thickness, colour);
    }

    /// <summary>An outline of a rectangle.</summary>
    internal void Frame(Vector2 corner, Vector2 size, float thickness, Color32 colour)
    {
        Vector2 far = corner + size;
        Line(corner, new Vector2(far.x, corner.y), thickness, colour);
        Line(new Vector2(far.x, corner.y), far, thickness, colour);
        Line(far, new Vector2(corner.x, far.y), thickness, colour);
        Line(new Vector2(corner.x, far.y), corner, thickness, colour);
    }

    /// <summary>A filled rectangle.</summary>
    internal void Fill(Vector2 corner, Vector2 size, Color32 colour)
    {
        // The right and top bounds are exclusive; rounding outward covers every pixel a fractional
        // rectangle touches.
        int left = Mathf.FloorToInt(corner.x), right = Mathf.CeilToInt(corner.x + size.x);
        int bottom = Mathf.FloorToInt(corner.y), top = Mathf.CeilToInt(corner.y + size.y);
        for (int row = bottom; row < top; row++)
        {
            for (int column = left; column < right; column++) Plot(column, row, colour);
        }
    }

    /// <summary>World metre to picture pixel, on the XZ plane.</summary>
    internal Vector2 ToPixel(Vector3 world)
    {
        float half = Size / 2f;
        // With HalfSpan 60, a point 30 m east of Centre lands at x = 256 + 30/60 × 256 = 384.
        // World z becomes picture y, and world y is ignored.
        return new Vector2(half + (world.x - Centre.x) / HalfSpan * half, half + (world.z - Centre.z) / HalfSpan * half);
    }

    /// <summary>The same point going back - for what a click pointed at.</summary>
    internal Vector3 ToWorld(Vector2 pixel)
    {
        float half = Size / 2f;
        // The height is taken from Centre.y.
        return new Vector3(Centre.x + (pixel.x - half) / half * HalfSpan, Centre.y, Centre.z + (pixel.y - half) / half * HalfSpan);
    }

    /// <summary>Picture pixels per metre at the current zoom.</summary>
    internal float PixelsPerMetre => Size / (2f * Mathf.Max(0.01f, HalfSpan));

    /// <summary>Where the pointer is on the picture, as picture pixels - and whether it is on it at all.</summary>
    internal bool TryPixelAt(PointerEventData pointer, Camera camera, out Vector2 pixel)
    {
        pixel = Vector2.zero;
        RectTransform rect = _image.rectTransform;
        // For a Screen Space Overlay canvas, the camera is null.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, pointer.position, camera, out Vector2 local)) return false;
        Rect box = rect.rect;
        if (!box.Contains(local)) return false;
        // Scaled by the displayed rectangle, so this holds at any on-screen size of the image.
        float across = (local.x - box.xMin) / Mathf.Max(0.01f, box.width), up = (local.y - box.yMin) / Mathf.Max(0.01f, box.height);
        pixel = new Vector2(across * Size, up * Size);
        return true;
    }

    /// <summary>Where the pointer is, in world metres.</summary>
    internal bool TryWorldAt(PointerEventData pointer, Camera camera, out Vector3 world)
    {
        world = Vector3.zero;
        if (!TryPixelAt(pointer, camera, out Vector2 pixel)) return false;
        world = ToWorld(pixel);
        return true;
    }

    /// <summary>Pulls the picture by <paramref name="byPixels"/> picture pixels - a drag.</summary>
    internal void Drag(Vector2 byPixels)
    {
        float perPixel = 1f / PixelsPerMetre;
        // Subtracted so the map follows the pointer: 43 px rightward at 4.27 px/m moves Centre
        // about 10 m west.
        Centre -= new Vector3(byPixels.x * perPixel, 0f, byPixels.y * perPixel);
    }

    /// <summary>Zooms by <paramref name="times"/>, within the span limits - above 1 zooms in.</summary>
    internal void Zoom(float times, float least, float most)
    {
        // times 2 halves the span, from 60 to 30; zero or negative factors are treated as 0.01.
        HalfSpan = Mathf.Clamp(HalfSpan / Mathf.Max(0.01f, times), least, most);
    }

    /// <summary>Drops the texture with the rest of a window.</summary>
    internal void Forget()
    {
        // A texture made in code is not freed with its GameObject and has to be destroyed here.
        if (_texture != null) UnityEngine.Object.Destroy(_texture);
    }
}
