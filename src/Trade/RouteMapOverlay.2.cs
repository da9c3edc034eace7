using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Draws the trade routes onto the world map itself.
    ///
    /// The routes are written into a map overlay texture obtained through Jotunn's MinimapManager
    /// (<see cref="MinimapManager.MapOverlay"/>), under a name of its own so other overlays keep their slots.
    /// Only the routes the local player may see are drawn, and nothing drawn leaves the machine.
    ///
    /// The rebuild touches every pixel of the texture and the routes rarely change, so it only happens when
    /// the set of routes the player may see actually differs from last time, and never more often than
    /// every few seconds.
    /// </summary>
    internal static class RouteMapOverlay
    {
        private const string OverlayName = "inn_routes";
        private const float BetweenChecks = 3f;
        private static float LineWidth => InnConfig.RouteLineWidth != null ? InnConfig.RouteLineWidth.Value : 2f;
        private static bool IgnoreFog => InnConfig.RouteIgnoreFog != null && InnConfig.RouteIgnoreFog.Value;
        private static readonly Color SeaColour = new Color(0.18f, 0.36f, 0.86f, 1f);

        private static Color[] _pixels;
        private static float _nextCheck;
        private static string _painted;
        private static bool _hooked;
        private static bool _givenUp;

        internal static void Tick()
        {
            // Everything below needs a screen, the vanilla map texture and Jotunn's minimap
            // manager; until all exist nothing is checked, hooked or painted, and the throttle
            // clock is not started.
            if (_givenUp || Headless.NoScreen || Minimap.instance == null || Minimap.instance.m_mapTexture == null
                || MinimapManager.Instance == null)
            {
                return;
            }

            if (!_hooked)
            {
                _hooked = true;
                // Subscribed once for the process; a rebuilt map clears the painted signature and
                // any earlier give-up, so the next check repaints from scratch.
                MinimapManager.OnVanillaMapAvailable += Forget;
            }

            if (Time.unscaledTime < _nextCheck)
            {
                return;
            }

            // The next check is booked before the player test, so even with no local player the
            // lists are rebuilt at most once every three seconds.
            _nextCheck = Time.unscaledTime + BetweenChecks;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            long playerId = player.GetPlayerID();
            List<TradeRoute.Record> travellable = new List<TradeRoute.Record>();
            foreach (TradeRoute.Record route in TradeRoute.All())
            {
                if (RouteAccess.CanView(playerId, route))
                {
                    travellable.Add(route);
                }
            }

            List<SeaRoute.Record> seas = new List<SeaRoute.Record>();
            foreach (SeaRoute.Record sea in SeaRoute.All())
            {
                if (SeaRoute.CanView(playerId, sea))
                {
                    seas.Add(sea);
                }
            }

            // The signature covers ids, rounded lengths and every stretch state, so a stretch
            // changing from unbuilt to built forces a repaint while an unchanged view costs only
            // string building. The bar keeps trade and sea parts apart.
            string signature = Signature(travellable) + "|" + SeaSignature(seas);
            if (signature == _painted)
            {
                return;
            }

            try
            {
                // The signature is only recorded after a successful paint; when the overlay is not
                // ready yet, the same signature is tried again on the next check.
                if (Paint(travellable, seas))
                {
                    _painted = signature;
                }
            }
            catch (Exception ex)
            {
                // One failure stops all painting until the map is rebuilt, so a persistent error
                // logs once instead of every three seconds.
                _givenUp = true;
                Jotunn.Logger.LogWarning("Innangard: the trade routes could not be drawn on the map and will not be drawn again until it is rebuilt. The routes themselves are unaffected. " + ex.Message);
            }
        }

        /// <summary>
        /// The map was rebuilt, so nothing drawn before is on it any more.
        /// </summary>
        internal static void Forget()
        {
            _painted = null;
            _givenUp = false;
        }

        private static string Signature(List<TradeRoute.Record> routes)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (TradeRoute.Record route in routes)
            {
                // Lengths are rounded to whole metres, so a change below half a metre does not
                // trigger a repaint on its own.
                builder.Append(route.Id).Append(':').Append(route.Length.ToString("0")).Append(':');
                foreach (byte state in route.Segments)
                {
                    builder.Append(state.ToString("x2"));
                }

                builder.Append(';');
            }

            return builder.ToString();
        }

        private static string SeaSignature(List<SeaRoute.Record> seas)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (SeaRoute.Record sea in seas)
            {
                builder.Append(sea.Id).Append(':').Append(sea.Length.ToString("0")).Append(';');
            }

            return builder.ToString();
        }

        private static bool Paint(List<TradeRoute.Record> routes, List<SeaRoute.Record> seas)
        {
            MinimapManager.MapOverlay overlay = MinimapManager.Instance.GetMapOverlay(OverlayName, IgnoreFog);
            if (overlay == null || overlay.OverlayTex == null)
            {
                return false;
            }

            // Point filtering keeps the painted colours exact.
            overlay.OverlayTex.filterMode = FilterMode.Point;
            int size = overlay.TextureSize;
            int area = size * size;
            // The pixel buffer is reused between paints and only reallocated when the texture size
            // changes; clearing it matters because Blot only writes the pixels it covers.
            if (_pixels == null || _pixels.Length != area)
            {
                _pixels = new Color[area];
            }
            else
            {
                Array.Clear(_pixels, 0, area);
            }

            float metresPerPixel = MetresPerPixel(size);
            int stretches = 0;
            foreach (TradeRoute.Record route in routes)
            {
                stretches += PaintRoute(route, size, metresPerPixel);
            }

            // Sea ways are drawn as dots that skip every third, which reads as broken bright water rather
            // than land dirt.
            foreach (SeaRoute.Record sea in seas)
            {
                PaintSea(sea, size, metresPerPixel);
            }

            // The whole texture is replaced, so every route must be in _pixels by this point;
            // routes painted later overwrite earlier ones where they cross.
            overlay.OverlayTex.SetPixels(_pixels);
            overlay.OverlayTex.Apply();
            Diagnostics.Log($"Innangard[route]: painted {routes.Count} route(s), {stretches} stretch(es) "
                + $"and {seas.Count} sea way(s) onto the map (texture {size}px, {metresPerPixel:0.0} m per pixel)");
            return true;
        }

        /// <summary>
        /// How many metres one overlay pixel covers, measured from the overlay's own coordinate mapping
        /// rather than assumed.
        /// </summary>
        private static float MetresPerPixel(int size)
        {
            Vector2 a = MinimapManager.Instance.WorldToOverlayCoords(Vector3.zero, size);
            Vector2 b = MinimapManager.Instance.WorldToOverlayCoords(new Vector3(100f, 0f, 0f), size);
            float perPixel = Vector2.Distance(a, b);
            // Measured over 100 m: if those 100 m span 50 pixels, one pixel is 2 m. A mapping that
            // barely moves falls back to 10 m per pixel instead of dividing by almost nothing.
            return perPixel > 0.01f ? 100f / perPixel : 10f;
        }

        private static int PaintRoute(TradeRoute.Record route, int size, float metresPerPixel)
        {
            float segmentLength = InnConfig.RouteSegmentLength != null ? InnConfig.RouteSegmentLength.Value : 16f;
            // Never under a metre, so the stretch index below cannot blow up from a zero or
            // negative config value.
            segmentLength = Mathf.Max(1f, segmentLength);

            // Walk the polyline one overlay-pixel-ish step at a time, working out which stretch of it a
            // point falls in as we go. Stepping by a pixel means no part of a route ever reaches the map
            // without being tested, so no stretch silently goes missing because it was shorter than a
            // whole number of samples.
            float step = Mathf.Max(1f, metresPerPixel * 0.5f);
            float along = 0f;
            // Points[0] and the last point are read directly, so a route must have at least one
            // point; the end discs go down first and the coloured line is drawn over them.
            Ring(route.Points[0], size, Mathf.Max(1.5f, LineWidth));
            Ring(route.Points[route.Points.Count - 1], size, Mathf.Max(1.5f, LineWidth));
            for (int i = 1; i < route.Points.Count; i++)
            {
                Vector3 from = route.Points[i - 1];
                Vector3 to = route.Points[i];
                float length = Utils.DistanceXZ(from, to);
                // Points closer than a centimetre are skipped without adding to along, so
                // duplicated points do not shift later stretches.
                if (length < 0.01f)
                {
                    continue;
                }

                int steps = Mathf.Max(1, Mathf.CeilToInt(length / step));
                // Both ends of each leg are sampled, s running from 0 to steps inclusive, so
                // consecutive legs meet without a gap.
                for (int s = 0; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    Vector3 point = Vector3.Lerp(from, to, t);
                    // Distance along the whole route picks the stretch: with 16 m stretches a
                    // point 40 m in falls in stretch 2. The clamp keeps points past the last
                    // stretch, or a route with no stretches, on a valid index.
                    int segment = Mathf.Clamp(Mathf.FloorToInt((along + (length * t)) / segmentLength),
                        0, Mathf.Max(0, route.Segments.Length - 1));
                    Dot(point, size, Colour(route.StateOf(segment)));
                }

                along += length;
            }

            return route.Segments.Length;
        }

        private static void PaintSea(SeaRoute.Record sea, int size, float metresPerPixel)
        {
            float step = Mathf.Max(1f, metresPerPixel * 0.5f);
            // Dots are grouped in bands four pixels long; with 2 m per pixel a band is 8 m, and
            // every third band (remainder 2) is left empty.
            float dotSpacing = metresPerPixel * 4f;
            float along = 0f;
            Ring(sea.Points[0], size, Mathf.Max(1.5f, LineWidth));
            Ring(sea.Points[sea.Points.Count - 1], size, Mathf.Max(1.5f, LineWidth));
            for (int i = 1; i < sea.Points.Count; i++)
            {
                Vector3 from = sea.Points[i - 1];
                Vector3 to = sea.Points[i];
                float length = Utils.DistanceXZ(from, to);
                if (length < 0.01f)
                {
                    continue;
                }

                int steps = Mathf.Max(1, Mathf.CeilToInt(length / step));
                for (int s = 0; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    // The band count runs over the whole sea way, not per leg, so the pattern
                    // continues across corners.
                    if (Mathf.FloorToInt((along + (length * t)) / dotSpacing) % 3 != 2)
                    {
                        Dot(Vector3.Lerp(from, to, t), size, SeaColour);
                    }
                }

                along += length;
            }
        }

        private static Color Colour(TradeRoute.Stretch state)
        {
            switch (state)
            {
                case TradeRoute.Stretch.Paved: return Read(InnConfig.RouteColourPaved, new Color(0.624f, 0.847f, 0.91f, 1f));
                case TradeRoute.Stretch.Built: return Read(InnConfig.RouteColourBuilt, new Color(0.373f, 0.749f, 0.353f, 1f));
                case TradeRoute.Stretch.Strayed: return Read(InnConfig.RouteColourStrayed, new Color(0.851f, 0.267f, 0.247f, 1f));
                default: return Read(InnConfig.RouteColourUnbuilt, new Color(0.910f, 0.773f, 0.278f, 1f));
            }
        }

        /// <summary>
        /// Reads a colour from its config entry, falling back to the built-in one for anything it cannot
        /// read. A mistyped colour in the config file costs only that one colour and never throws.
        /// </summary>
        private static Color Read(BepInEx.Configuration.ConfigEntry<string> entry, Color fallback)
        {
            string text = entry?.Value;
            if (!string.IsNullOrWhiteSpace(text) && ColorUtility.TryParseHtmlString(text.Trim(), out Color parsed))
            {
                // Alpha is forced to 1 so a colour given with transparency still paints fully
                // opaque.
                parsed.a = 1f;
                return parsed;
            }

            return fallback;
        }

        private static void Dot(Vector3 world, int size, Color colour)
        {
            Vector2 middle = MinimapManager.Instance.WorldToOverlayCoords(world, size);
            // The dot radius is half the configured width but never under half a pixel, so a zero
            // width still marks one pixel.
            float radius = Mathf.Max(0.5f, LineWidth * 0.5f);
            Blot(middle, size, radius, colour);
        }

        /// <summary>
        /// A white disc marking each of a way's two ends.
        /// </summary>
        private static void Ring(Vector3 world, int size, float radius)
        {
            Vector2 middle = MinimapManager.Instance.WorldToOverlayCoords(world, size);
            Blot(middle, size, radius, new Color(1f, 1f, 1f, 1f));
        }

        /// <summary>
        /// Fills a disc with straight assignments rather than blending, because the colours are the whole
        /// point and an antialiased pixel is not the same colour as the one that was asked for.
        /// </summary>
        private static void Blot(Vector2 middle, int size, float radius, Color colour)
        {
            // The square scan is limited to the whole-pixel part of the radius, and the distance
            // test trims it to a disc; a radius of 1.5 covers the centre and its four neighbours.
            int extent = Mathf.FloorToInt(radius);
            int centreX = Mathf.RoundToInt(middle.x);
            int centreY = Mathf.RoundToInt(middle.y);
            for (int dy = -extent; dy <= extent; dy++)
            {
                for (int dx = -extent; dx <= extent; dx++)
                {
                    if (dx * dx + dy * dy > radius * radius)
                    {
                        continue;
                    }

                    int x = centreX + dx;
                    int y = centreY + dy;
                    // Pixels off the texture are dropped one by one, so a route near the map edge
                    // is clipped rather than wrapping into the next row.
                    if (x < 0 || y < 0 || x >= size || y >= size)
                    {
                        continue;
                    }

                    _pixels[(y * size) + x] = colour;
                }
            }
        }
    }
}
