using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI;

/// <summary>
/// A width × height pixel drawing, shown as one UI image — how we make anything the game's widget
/// set cannot: rings, arrows, footprints to scale, lines.
/// </summary>
internal sealed class MapCanvas
{
    /// <summary>
    /// Pixels are row-major from the bottom row, so index = y * Size + x. World +z runs up the
    /// picture.
    /// </summary>
    internal const int Size = 512;

    private readonly Texture2D _texture;
    private readonly Color32[] _pixels;
    private readonly RawImage _image;
    /// <summary>
    /// Set by every drawing call; Apply uploads only when this is true.
    /// </summary>
    private bool _dirty;

    /// <summary>World centre of the picture, and the half-side it covers, in metres.</summary>
    internal Vector3 Centre { get; set; }
    /// <summary>
    /// The default 60 covers a 120 m square: 256 / 60 ≈ 4.27 pixels per metre.
    /// </summary>
    internal float HalfSpan { get; set; } = 60f;

    internal RectTransform Root => _image.rectTransform;

    private MapCanvas(Texture2D texture, Color32[] pixels, RawImage image)
    {
        _texture = texture;
        _pixels = pixels;
        _image = image;
    }

    /// <summary>A new blank picture, placed under <paramref name="parent"/>.</summary>
    internal static MapCanvas Make(RectTransform parent)
    {
        // There are no mipmaps, which matches Apply(false). Clamp keeps bilinear filtering from
        // bleeding the far edge into this one.
        Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            name = "inn_map", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
        };
        GameObject go = new GameObject("inn_map_canvas", typeof(RectTransform)) { layer = 5 };
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.localScale = Vector3.one;
        RawImage image = go.AddComponent<RawImage>();
        image.texture = texture;
        // A new pixel array is all zero, so the picture is transparent black until the first
        // Clear.
        return new MapCanvas(texture, new Color32[Size * Size], image);
    }

    /// <summary>Wipes the picture to <paramref name="colour"/>.</summary>
    internal void Clear(Color32 colour)
    {
        for (int i = 0; i < _pixels.Length; i++) { _pixels[i] = colour; }
        _dirty = true;
    }

    /// <summary>Uploads what has been drawn, if anything has changed since the last upload.</summary>
    internal void Apply()
    {
        if (!_dirty) { return; }
        _texture.SetPixels32(_pixels);
        _texture.Apply(false);
        _dirty = false;
    }

    /// <summary>One pixel, blended by its own alpha over whatever is already there.</summary>
    internal void Plot(int x, int y, Color32 colour)
    {
        // Pixels off the picture are dropped, so shapes may spill past the edges safely. A fully
        // transparent colour changes nothing.
        if (x < 0 || y < 0 || x >= Size || y >= Size || colour.a == 0) { return; }
        int index = y * Size + x;
        if (colour.a == 255) { _pixels[index] = colour; _dirty = true; return; }
        Color32 below = _pixels[index];
        // Integer "over" blend. Example: (255,0,0,128) over (0,0,255,255) gives r 128, b 127, and
        // alpha min(255, 128 + 127) = 255.
        int a = colour.a, inverse = 255 - a;
        _pixels[index] = new Color32(
            (byte)((colour.r * a + below.r * inverse) / 255),
            (byte)((colour.g * a + below.g * inverse) / 255),
            (byte)((colour.b * a + below.b * inverse) / 255),
            (byte)Mathf.Min(255, colour.a + below.a * inverse / 255));
        _dirty = true;
    }

    /// <summary>A filled circle, by testing each pixel's centre against it.</summary>
    internal void Disc(Vector2 at, float radius, Color32 colour)
    {
        // A zero or negative radius draws nothing.
        if (radius <= 0f) { return; }
        int left = Mathf.FloorToInt(at.x - radius), right = Mathf.CeilToInt(at.x + radius);
        int bottom = Mathf.FloorToInt(at.y - radius), top = Mathf.CeilToInt(at.y + radius);
        float r2 = radius * radius;
        for (int y = bottom; y <= top; y++)
        {
            for (int x = left; x <= right; x++)
            {
                // Tests the pixel centre, so a disc of radius 0.5 at (10.5, 10.5) covers exactly
                // pixel (10, 10).
                float dx = x + 0.5f - at.x, dy = y + 0.5f - at.y;
                if (dx * dx + dy * dy <= r2) { Plot(x, y, colour); }
            }
        }
    }

    /// <summary>
    /// Just the band of a disc, for the range rings — a full disc per ring would hide what is
    /// between them, which is the whole point of drawing several.
    /// </summary>
    internal void Ring(Vector2 at, float radius, float thickness, Color32 colour)
    {
        if (radius <= 0f || thickness <= 0f) { return; }
        // The inner radius is clamped at 0, so a band thicker than twice the radius becomes a full
        // disc.
        float outer = radius + thickness * 0.5f, inner = Mathf.Max(0f, radius - thickness * 0.5f);
        int bottom = Mathf.FloorToInt(at.y - outer), top = Mathf.CeilToInt(at.y + outer);
        float outer2 = outer * outer, inner2 = inner * inner;
        for (int y = bottom; y <= top; y++)
        {
            float dy = y + 0.5f - at.y, overOuter = outer2 - dy * dy;
            if (overOuter < 0f) { continue; }   // the band never reaches this row
            // lo and hi are the first and last pixels whose centres fall within the outer circle
            // on this row.
            float halfOuter = Mathf.Sqrt(overOuter); int lo = Mathf.CeilToInt(at.x - halfOuter - 0.5f), hi = Mathf.FloorToInt(at.x + halfOuter - 0.5f);
            if (inner2 <= dy * dy)
            {
                // The row misses the inner circle: the whole span is band.
                for (int x = lo; x <= hi; x++) { Plot(x, y, colour); }
            }
            else
            {
                float halfInner = Mathf.Sqrt(inner2 - dy * dy);
                // Pixels whose centres fall within the inner circle are skipped by the same rule.
                int innerLo = Mathf.CeilToInt(at.x - halfInner - 0.5f), innerHi = Mathf.FloorToInt(at.x + halfInner - 0.5f);
                // Plot the span left and right of the inner circle, skipping what lies inside it.
                for (int x = lo; x <= hi; x++)
                {
                    if (x < innerLo) { Plot(x, y, colour); }
                    else if (x <= innerHi) { continue; }
                    else { Plot(x, y, colour); }
                }
            }
        }
    }

    /// <summary>A thick segment, as a chain of discs spaced closely enough to read as one line.</summary>
    internal void Line(Vector2 from, Vector2 to, float thickness, Color32 colour)
    {
        // Vertical and horizontal lines are by far the common case here — frames, ticks, most
        // arrow shafts — and a filled rectangle draws them exactly, where the disc chain below
        // rounds their ends to discs a pixel beyond them.
        if (Mathf.Abs(from.x - to.x) < 0.01f)
        {
            // The +1 also covers the pixel at the far end. A grid line from 0 to 512 runs to 513,
            // and Plot drops the extra row.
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
        float length = Vector2.Distance(from, to);
        // A diagonal this short becomes a single dot.
        if (length < 0.5f) { Disc(from, thickness * 0.5f, colour); return; }
        // Gives one disc per pixel of length, ends included. A length of 10.2 gives 11 steps and
        // 12 discs. The radius floor of 0.5 keeps thin lines free of gaps.
        int steps = Mathf.CeilToInt(length);
        float radius = Mathf.Max(0.5f, thickness * 0.5f);
        for (int i = 0; i <= steps; i++) { Disc(Vector2.Lerp(from, to, i / (float)steps), radius, colour); }
    }

    /// <summary>A line with a barbed head.</summary>
    internal void Arrow(Vector2 from, Vector2 to, float thickness, float head, Color32 colour)
    {
        Line(from, to, thickness, colour);
        // Points from the tip back toward the tail, so the barbs trail behind the head.
        Vector2 along = (from - to).normalized;
        // A zero-length arrow still draws its line, but has no head.
        if (along.sqrMagnitude < 0.001f) { return; }
        Vector2 across = new Vector2(-along.y, along.x);
        // Each barb is about 26.6° off the shaft and about 1.12 × head long.
        Line(to, to + (along + across * 0.5f) * head, thickness, colour);
        Line(to, to + (along - across * 0.5f) * head, thickness, colour);
    }

    /// <summary>Four lines round a rectangle.</summary>
    internal void Frame(Vector2 corner, Vector2 size, float thickness, Color32 colour)
    {
        // All four sides are axis-aligned, so they take the exact rectangle path in Line.
        Vector2 far = corner + size;
        Line(corner, new Vector2(far.x, corner.y), thickness, colour);
        Line(new Vector2(far.x, corner.y), far, thickness, colour);
        Line(far, new Vector2(corner.x, far.y), thickness, colour);
        Line(new Vector2(corner.x, far.y), corner, thickness, colour);
    }

    /// <summary>A filled rectangle.</summary>
    internal void Fill(Vector2 corner, Vector2 size, Color32 colour)
    {
        // Covers every pixel the rectangle partly touches. A negative size draws nothing.
        int left = Mathf.FloorToInt(corner.x), bottom = Mathf.FloorToInt(corner.y);
        int right = Mathf.CeilToInt(corner.x + size.x), top = Mathf.CeilToInt(corner.y + size.y);
        for (int y = bottom; y < top; y++)
        {
            for (int x = left; x < right; x++) { Plot(x, y, colour); }
        }
    }

    /// <summary>World position to pixel on this canvas, centred on <see cref="Centre"/>.</summary>
    internal Vector2 ToPixel(Vector3 world)
    {
        // With Centre (100, 0, 200) and HalfSpan 60, world (130, y, 200) lands at pixel (384,
        // 256). World y plays no part.
        float half = Size * 0.5f;
        return new Vector2(half + (world.x - Centre.x) / HalfSpan * half,
            half + (world.z - Centre.z) / HalfSpan * half);
    }

    /// <summary>
    /// The inverse of ToPixel. The height is taken from Centre.
    /// </summary>
    internal Vector3 ToWorld(Vector2 pixel)
    {
        float half = Size * 0.5f;
        return new Vector3(Centre.x + (pixel.x - half) / half * HalfSpan, Centre.y,
            Centre.z + (pixel.y - half) / half * HalfSpan);
    }

    /// <summary>Scale of one metre on this picture.</summary>
    internal float PixelsPerMetre => Size * 0.5f / Mathf.Max(0.01f, HalfSpan);

    /// <summary>
    /// Where a pointer lands, as a picture-relative coordinate on this canvas, plus whether it
    /// lies within the picture at all.
    /// </summary>
    internal bool TryPixelAt(PointerEventData pointer, Camera camera, out Vector2 pixel)
    {
        pixel = Vector2.zero;
        RectTransform rect = _image.rectTransform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, pointer.position, camera, out Vector2 local)) { return false; }
        Rect bounds = rect.rect;
        if (!bounds.Contains(local)) { return false; }
        // Converts a fraction of the on-screen rectangle to picture pixels, so the result does not
        // depend on how large the image is shown.
        float fx = (local.x - bounds.xMin) / Mathf.Max(0.01f, bounds.width);
        float fy = (local.y - bounds.yMin) / Mathf.Max(0.01f, bounds.height);
        pixel = new Vector2(fx * Size, fy * Size);
        return true;
    }

    /// <summary>The world point under a pointer, or false if it has fallen outside the picture.</summary>
    internal bool TryWorldAt(PointerEventData pointer, Camera camera, out Vector3 world)
    {
        world = Vector3.zero;
        if (!TryPixelAt(pointer, camera, out Vector2 pixel)) { return false; }
        world = ToWorld(pixel);
        return true;
    }

    /// <summary>Pans the centre by a drag measured in pixels of the picture (not of its parent).</summary>
    internal void Drag(Vector2 byPixels)
    {
        // Expects picture pixels. A screen-space drag must be converted first.
        float perPixel = 1f / PixelsPerMetre;
        // Dragging right moves the picture right, so what was left of the pointer comes into view.
        Centre -= new Vector3(byPixels.x * perPixel, 0f, byPixels.y * perPixel);
    }

    /// <summary>
    /// Zooms by <paramref name="times"/> about the centre, within the given half-span limits.
    /// The caller keeps `least` below the far limit so the clamp is ordered.
    /// </summary>
    internal void Zoom(float times, float least, float most) =>
        HalfSpan = Mathf.Clamp(HalfSpan / Mathf.Max(0.01f, times), least, most);

    internal void Forget()
    {
        // A texture made in code is not released along with the image's GameObject, so it has to
        // be destroyed explicitly.
        if (_texture != null) { Object.Destroy(_texture); }
    }
}
