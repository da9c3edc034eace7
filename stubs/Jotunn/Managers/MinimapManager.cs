// Stand-in for Jotunn.Managers.MinimapManager: named texture overlays on the game's map and the world-to-overlay mapping.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class MinimapManager
    {
        // The game's map texture is 2048 pixels of 12 m each, centred on the world's origin.
        private const float MapWorldSize = 2048 * 12f;
        private const int OverlaySize = 2048;

        private static MinimapManager _instance;
        private readonly Dictionary<string, MapOverlay> _overlays = new Dictionary<string, MapOverlay>();

        public static MinimapManager Instance => _instance ?? (_instance = new MinimapManager());

        // The host raises this through AnnounceVanillaMap once the game's Minimap exists.
        public static event Action OnVanillaMapAvailable;

        public void AnnounceVanillaMap()
        {
            // A new map starts without the old overlays.
            _overlays.Clear();
            OnVanillaMapAvailable?.Invoke();
        }

        // The overlay of that name, made on first request; null while the game has no map.
        public MapOverlay GetMapOverlay(string name, bool showOnTop = false)
        {
            if (Minimap.instance == null)
            {
                return null;
            }
            if (!_overlays.TryGetValue(name, out MapOverlay overlay))
            {
                overlay = new MapOverlay(name, OverlaySize);
                _overlays[name] = overlay;
            }
            return overlay;
        }

        public Vector2 WorldToOverlayCoords(Vector3 input, int graphicSize)
        {
            return new Vector2((input.x / MapWorldSize + 0.5f) * graphicSize, (input.z / MapWorldSize + 0.5f) * graphicSize);
        }

        public class MapOverlay
        {
            internal MapOverlay(string name, int textureSize)
            {
                Name = name;
                TextureSize = textureSize;
                OverlayTex = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false) { name = name };
            }

            public string Name { get; }

            public int TextureSize { get; }

            public Texture2D OverlayTex { get; }

            public bool Enabled { get; set; } = true;
        }
    }
}
