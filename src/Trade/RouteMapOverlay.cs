using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Draws the routes and sea ways the local player may see onto a Jotunn map overlay,
    /// each stretch coloured by how far it has been built, with white rings at the ends.
    /// </summary>
    internal static class RouteMapOverlay
    {
        /// <summary>The name of the Jotunn map overlay the routes are painted on.</summary>
        private const string OverlayName = "inn_routes";

        /// <summary>
        /// How often the routes this player is allowed to see are looked at again; a signature
        /// of them decides whether anything needs repainting.
        /// </summary>
        private const float BetweenChecks = 3f;

        private static Color32[] _pixels;
        private static bool _overlayMade;
        private static float _nextCheck;
        private static string _painted;
        private static bool _hooked;
        private static bool _givenUp;

        private static float LineWidth =>
            InnConfig.RouteLineWidth != null ? InnConfig.RouteLineWidth.Value : 2f;

        /// <summary>
        /// Whether the overlay is drawn over the map's fog as well.
        /// </summary>
        private static bool IgnoreFog =>
            InnConfig.RouteIgnoreFog != null && InnConfig.RouteIgnoreFog.Value;

        internal static void Tick()
        {
            // Hosts without a screen never draw.
            if (_givenUp || Headless.NoScreen) { return; }

            // Waits until the vanilla map and Jotunn's minimap manager both exist.
            if (Minimap.instance == null || Minimap.instance.m_mapTexture == null
                || MinimapManager.Instance == null)
            {
                return;
            }

            if (!_hooked)
            {
                // Set before subscribing, so the handler is added only once.
                _hooked = true;
                MinimapManager.OnVanillaMapAvailable += NewMap;
            }

            // Unscaled time, so checks go on while the game is paused or slowed.
            if (Time.unscaledTime < _nextCheck) { return; }
            _nextCheck = Time.unscaledTime + BetweenChecks;

            Player player = Player.m_localPlayer;
            if (player == null) { return; }

            long requester = player.GetPlayerID();

            // Only what THIS player may see: TradeRoute.All holds every settlement's routes.
            List<TradeRoute.Record> shown = new List<TradeRoute.Record>();
            foreach (TradeRoute.Record route in TradeRoute.All())
            {
                if (RouteAccess.CanView(requester, route))
                {
                    shown.Add(route);
                }
            }

            List<SeaRoute.Record> seen = new List<SeaRoute.Record>();
            foreach (SeaRoute.Record sea in SeaRoute.All())
            {
                if (SeaRoute.CanView(requester, sea))
                {
                    seen.Add(sea);
                }
            }

            // Each kind's own signature, with a separator between them: the string is only a
            // change detector.
            string signature = Signature(shown) + "|" + SeaSignature(seen);

            if (signature == _painted) { return; }
            if (!_overlayMade && shown.Count == 0 && seen.Count == 0)
            {
                // Nothing to draw and no overlay to clear: do not make one.
                _painted = signature;
                return;
            }

            try
            {
                // A false Paint leaves the signature unset, so painting is tried again at the next
                // check.
                if (Paint(shown, seen))
                {
                    _painted = signature;
                }
            }
            catch (System.Exception ex)
            {
                // Not retried until the map is rebuilt: an overlay that throws every few
                // seconds is worse than one that is not drawn.
                _givenUp = true;
                Jotunn.Logger.LogWarning(
                    "Innangard: the trade routes could not be drawn on the map and will not "
                    + "be drawn again until it is rebuilt. The routes themselves are "
                    + "unaffected. " + ex.Message);
            }
        }

        /// <summary>
        /// Throws away what was painted and allows painting again.
        /// </summary>
        internal static void Forget()
        {
            // With the signature cleared, the next check repaints even when nothing changed.
            _painted = null;
            _givenUp = false;
        }

        /// <summary>
        /// The vanilla map was rebuilt, so the overlay has to be made and painted again.
        /// </summary>
        private static void NewMap()
        {
            // The old overlay belonged to the previous map and has to be fetched again.
            _overlayMade = false;
            _pixels = null;
            Forget();
        }

        /// <summary>Every id, length and stretch, so any change to what gets drawn changes the string.</summary>
        private static string Signature(List<TradeRoute.Record> routes)
        {
            StringBuilder key = new StringBuilder();
            foreach (TradeRoute.Record route in routes)
            {
                // Length is rounded to whole metres, so sub-metre changes do not repaint. Each
                // segment adds two hex digits.
                key.Append(route.Id).Append(':').Append(route.Length.ToString("0")).Append(':');
                foreach (byte segment in route.Segments)
                {
                    key.Append(segment.ToString("x2"));
                }
                key.Append(';');
            }
            return key.ToString();
        }

        /// <summary>
        /// Every sea way's id and length.
        /// </summary>
        private static string SeaSignature(List<SeaRoute.Record> seas)
        {
            StringBuilder key = new StringBuilder();
            foreach (SeaRoute.Record sea in seas)
            {
                // Sea ways carry no stretch states, so only id and length change what is drawn.
                key.Append(sea.Id).Append(':').Append(sea.Length.ToString("0")).Append(';');
            }
            return key.ToString();
        }

        /// <summary>
        /// Paints every route and sea way into the overlay texture and uploads it.
        /// </summary>
        private static bool Paint(List<TradeRoute.Record> routes, List<SeaRoute.Record> seas)
        {
            MinimapManager.MapOverlay overlay = MinimapManager.Instance
                .GetMapOverlay(OverlayName, IgnoreFog);

            // Set before the null check, so once an overlay has been asked for, an empty route set
            // still paints it clear.
            _overlayMade = true;

            if (overlay == null || overlay.OverlayTex == null) { return false; }

            // Point filtering keeps the dots' edges sharp instead of blending neighbouring texels.
            overlay.OverlayTex.filterMode = FilterMode.Point;
            int size = overlay.TextureSize;
            // A new array starts fully transparent, so each paint replaces everything drawn
            // before.
            _pixels = new Color32[size * size];

            float metresPerPixel = MetresPerPixel(size);
            int segments = 0;

            // The ends first, then the stretches one state at a time, each later pass drawing
            // over the earlier ones.
            foreach (TradeRoute.Record route in routes)
            {
                // Rings are at least 1.5 px in radius.
                Ring(route.Points[0], size, Mathf.Max(1.5f, LineWidth));
                Ring(route.Points[route.Points.Count - 1], size, Mathf.Max(1.5f, LineWidth));
                segments += route.Segments.Length;
            }

            // Paved goes last and wins wherever stretches of different states share pixels.
            foreach (TradeRoute.Stretch state in DrawOrder)
            {
                foreach (TradeRoute.Record route in routes)
                {
                    PaintRoute(route, size, metresPerPixel, state);
                }
            }

            // Sea ways last, over the land routes.
            foreach (SeaRoute.Record sea in seas)
            {
                PaintSea(sea, size, metresPerPixel);
            }

            try
            {
                overlay.OverlayTex.SetPixels32(_pixels);
                overlay.OverlayTex.Apply();
            }
            finally
            {
                // Released even when the upload throws.
                _pixels = null;
            }

            Diagnostics.Log(
                $"Innangard[route]: painted {routes.Count} route(s), {segments} "
                + $"stretch(es) and {seas.Count} sea way(s) onto the map "
                + $"(texture {size}px, {metresPerPixel:0.0} m per pixel)");
            return true;
        }

        /// <summary>Metres covered by one texture pixel, measured from the overlay's own mapping.</summary>
        private static float MetresPerPixel(int size)
        {
            // Example: 100 m spanning 25 px gives 4 m per pixel. Under 0.01 px it falls back to
            // 10.
            Vector2 a = MinimapManager.Instance.WorldToOverlayCoords(Vector3.zero, size);
            Vector2 m = MinimapManager.Instance.WorldToOverlayCoords(new Vector3(100f, 0f, 0f), size);
            float px = Vector2.Distance(a, m);
            return px > 0.01f ? 100f / px : 10f;
        }

        /// <summary>
        /// Draws only the stretches of this route that are at <paramref name="only"/>.
        /// </summary>
        private static void PaintRoute(
            TradeRoute.Record route,
            int size,
            float metresPerPixel,
            TradeRoute.Stretch only)
        {
            // Read the same way as the stretch length RoadProgress grades by, so each dot takes
            // the colour of its own stretch.
            float stepLength = InnConfig.RouteSegmentLength != null
                ? InnConfig.RouteSegmentLength.Value : 16f;
            stepLength = Mathf.Max(1f, stepLength);
            // Half a pixel apart but never closer than 1 m, so the dots leave no gaps.
            float spacing = Mathf.Max(1f, metresPerPixel * 0.5f);

            float travelled = 0f;
            Color32 paint = Colour(only);

            for (int i = 1; i < route.Points.Count; i++)
            {
                Vector3 first = route.Points[i - 1];
                Vector3 last = route.Points[i];
                float leg = Utils.DistanceXZ(first, last);
                if (leg < 0.01f) { continue; }

                int steps = Mathf.Max(1, Mathf.CeilToInt(leg / spacing));
                // Inclusive, so both ends of each leg are drawn.
                for (int s = 0; s <= steps; s++)
                {
                    float along = (float) s / steps;
                    Vector3 here = Vector3.Lerp(first, last, along);

                    // Clamped, so a point past either end never indexes outside the record.
                    int segment = Mathf.Clamp(Mathf.FloorToInt((travelled + leg * along) / stepLength),
                        0, Mathf.Max(0, route.Segments.Length - 1));

                    // Example: 40 m along, with 16 m stretches, is segment 2.
                    if (route.StateOf(segment) == only)
                    {
                        Dot(here, size, paint);
                    }
                }

                travelled += leg;
            }
        }

        /// <summary>
        /// A sea way as a broken line of dots, so it does not read as a built road.
        /// </summary>
        private static void PaintSea(SeaRoute.Record sea, int size, float metresPerPixel)
        {
            float spacing = Mathf.Max(1f, metresPerPixel * 0.5f);
            // The gap length follows the map's scale, so dashes look the same at any texture size.
            float interval = metresPerPixel * DotSpace;
            float travelled = 0f;

            // Marked the same way the land route's ends are.
            Ring(sea.Points[0], size, Mathf.Max(1.5f, LineWidth));
            Ring(sea.Points[sea.Points.Count - 1], size, Mathf.Max(1.5f, LineWidth));

            for (int i = 1; i < sea.Points.Count; i++)
            {
                Vector3 first = sea.Points[i - 1];
                Vector3 last = sea.Points[i];
                float leg = Utils.DistanceXZ(first, last);
                if (leg < 0.01f) { continue; }

                int steps = Mathf.Max(1, Mathf.CeilToInt(leg / spacing));
                for (int s = 0; s <= steps; s++)
                {
                    float along = (float) s / steps;
                    float ground = travelled + leg * along;
                    // Example: at 4 m per pixel the interval is 16 m. Ground from 32 to 48 m falls
                    // in run 2 and is left out, giving 32 m drawn for every 16 m gap.
                    if (Mathf.FloorToInt(ground / interval) % DotEvery == DotEvery - 1)
                    {
                        continue;
                    }

                    Dot(Vector3.Lerp(first, last, along), size, SeaColour);
                }

                travelled += leg;
            }
        }

        /// <summary>Later states are painted over earlier ones.</summary>
        private static readonly TradeRoute.Stretch[] DrawOrder =
        {
            TradeRoute.Stretch.Unbuilt,
            TradeRoute.Stretch.Strayed,
            TradeRoute.Stretch.Built,
            TradeRoute.Stretch.Paved
        };

        /// <summary>
        /// The colour for a stretch in this state: the configured one where it parses, else the default.
        /// </summary>
        private static Color Colour(TradeRoute.Stretch state)
        {
            switch (state)
            {
                case TradeRoute.Stretch.Paved:
                    return Read(InnConfig.RouteColourPaved, new Color(0.624f, 0.847f, 0.91f, 1f));
                case TradeRoute.Stretch.Built:
                    return Read(InnConfig.RouteColourBuilt, new Color(0.373f, 0.749f, 0.353f, 1f));
                case TradeRoute.Stretch.Strayed:
                    return Read(InnConfig.RouteColourStrayed, new Color(0.851f, 0.267f, 0.247f, 1f));
                default:
                    return Read(InnConfig.RouteColourUnbuilt, new Color(0.91f, 0.773f, 0.278f, 1f));
            }
        }

        /// <summary>An HTML colour from the config, always opaque, or the fallback.</summary>
        private static Color Read(ConfigEntry<string> entry, Color fallback)
        {
            string text = entry?.Value;
            if (!string.IsNullOrWhiteSpace(text) && ColorUtility.TryParseHtmlString(text.Trim(), out Color colour))
            {
                // Alpha is forced opaque, so a config value cannot make routes translucent.
                colour.a = 1f;
                return colour;
            }
            return fallback;
        }

        /// <summary>
        /// A sea way's colour, and its gaps: every <see cref="DotEvery"/>'th run of
        /// <see cref="DotSpace"/> pixels' worth of water is left undrawn.
        /// </summary>
        private static readonly Color32 SeaColour = new Color(0.18f, 0.36f, 0.86f, 1f);
        private const int DotEvery = 3;
        private const float DotSpace = 4f;

        private static void Dot(Vector3 world, int size, Color32 colour)
        {
            Vector2 middle = MinimapManager.Instance.WorldToOverlayCoords(world, size);
            // At the smallest radius, 0.5, a single pixel is drawn.
            float radius = Mathf.Max(0.5f, LineWidth * 0.5f);
            Blot(middle, size, radius, colour);
        }

        /// <summary>
        /// A white marker at one of a route's ends.
        /// </summary>
        private static void Ring(Vector3 world, int size, float radius)
        {
            Blot(MinimapManager.Instance.WorldToOverlayCoords(world, size), size, radius,
                new Color32(255, 255, 255, 255));
        }

        private static void Blot(Vector2 middle, int size, float radius, Color32 colour)
        {
            int r = Mathf.FloorToInt(radius);
            int cx = Mathf.RoundToInt(middle.x);
            int cy = Mathf.RoundToInt(middle.y);

            for (int dy = -r; dy <= r; dy++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    // Tested against the real radius, not the floored one.
                    if (dx * dx + dy * dy > radius * radius) { continue; }

                    int x = cx + dx;
                    int y = cy + dy;
                    // Clipped to the texture.
                    if (x < 0 || y < 0 || x >= size || y >= size) { continue; }

                    // Row-major: y times size plus x.
                    _pixels[y * size + x] = colour;
                }
            }
        }
    }
}
